/*
 * Maps a PulseTypes value to a relative icon URI for WPF bindings by picking a file-name stem per
 * pulse type and inserting it into a fixed path; conversion back is not supported.
 */
using FenraTor.DAL.Entities;
using System;
using System.Globalization;
using System.Windows.Data;

namespace FenraTor.RaceController.Converters
{
    [ValueConversion(typeof(PulseTypes), typeof(Uri))]
    internal class PulseTypeImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The unboxing cast requires a boxed PulseTypes; null or another type throws before
            // any icon is chosen.
            PulseTypes pulseType = (PulseTypes)value;
            string pulseImageName = "";

            switch (pulseType)
            {
                // The stem need not match the member name: Passing maps to passage.
                case PulseTypes.Passing:
                    pulseImageName = "passage";
                    break;
                case PulseTypes.Start:
                    pulseImageName = "start";
                    break;
                case PulseTypes.Intermediate:
                    pulseImageName = "intermediate";
                    break;
                // Manual starts and manual passings have their own icon files.
                case PulseTypes.ManualStart:
                    pulseImageName = "manaul";
                    break;
                case PulseTypes.ManualPassing:
                    pulseImageName = "manual";
                    break;
                // Only the five listed members are accepted; any other numeric value cast to the
                // enum throws here.
                default:
                    throw new ArgumentOutOfRangeException();
            }
            // For example, Start yields ../Resources/Icons/start_16.png.
            return new Uri(string.Format("../Resources/Icons/{0}_16.png", pulseImageName), UriKind.Relative);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
