/*
 * Maps a VenusOutputState to a status brush for one-way WPF bindings. Starting shows green,
 * Sending shows lime green, and every other state shows red.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using FenraTor.Scoreboard.Services.Venus;

namespace FenraTor.Scoreboard.Converters
{
    public sealed class VenusStateToBrush : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or non-VenusOutputState value also gives red, so a missing value looks the
            // same as an unlisted state.
            if (!(value is VenusOutputState))
                return Brushes.Red;

            switch ((VenusOutputState)value)
            {

                case VenusOutputState.Starting:
                    return Brushes.Green;

                case VenusOutputState.Sending:
                    return Brushes.LimeGreen;

                default:
                    return Brushes.Red;
            }
        }

        /// <summary>
        /// Only one-way bindings are supported; a two-way binding throws here.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
