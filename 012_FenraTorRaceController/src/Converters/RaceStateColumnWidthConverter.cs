/*
 * Scales a numeric width up by ten percent for display and divides by the same factor on the way
 * back.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace FenraTor.RaceController.Converters
{
    public sealed class RaceStateColumnWidthConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => System.Convert.ToDouble(value, culture) * 1.1;

        /// <summary>
        /// The result is rounded to a whole number, so 110 converts back to 100.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => System.Convert.ToInt32(System.Convert.ToDouble(value, culture) / 1.1);
    }
}
