/*
 * Scales a stored fraction of a 400 m track to metres for a WPF binding and back: Convert
 * multiplies, so 0.5 shows as 200, and ConvertBack divides parsed text, so "100" stores 0.25.
 */
using System;
using System.Globalization;
using System.Windows.Data;


namespace FenraTor.Options.Converters
{
    public class TrackMetersToDecimal : IValueConverter
    {
        private readonly decimal _trackLength = 400m; // Track length in meters

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (decimal)value * _trackLength; // Convert the stored value to the track length
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (decimal.TryParse((string)value, out decimal x))
            {
                return x / _trackLength;
            }

            // Text that fails to parse stores 0.
            return 0;
        }
    }
}
