/*
 * Maps a ClockTypes value to a relative URI of an icon file for WPF bindings, building the path
 * from a name chosen per clock type; only forward conversion is supported.
 */
using FenraTor.DAL.Entities;
using System;
using System.Globalization;
using System.Windows.Data;

namespace FenraTor.RaceController.Converters
{
    [ValueConversion(typeof(ClockTypes), typeof(Uri))]
    internal class ClockImageConverter: IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The unboxing cast accepts only a boxed ClockTypes; any other type, or null, throws
            // before the switch is reached.
            ClockTypes clockType = (ClockTypes)value;
            string clockImageName = "";
            
            switch (clockType)
            {
                case ClockTypes.Optical:
                    clockImageName = "optical";
                    break;
                case ClockTypes.Transponder:
                    clockImageName = "transponder";
                    break;
                case ClockTypes.Photofinish:
                    clockImageName = "photofinish";
                    break;
                case ClockTypes.Manual:
                    clockImageName = "manual";
                    break;
                // Any value outside the four named members, such as an integer cast to the enum,
                // ends here.
                default:
                    throw new ArgumentOutOfRangeException();
            }
            // For example, Transponder yields ../Resources/Icons/transponder_16.png.
            return new Uri(string.Format("../Resources/Icons/{0}_16.png", clockImageName), UriKind.Relative);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
