/*
 * Maps a DLineOutputState to a status brush for WPF bindings. Configured and Opening show green,
 * CommunicationError shows orange, and Disabled or any unlisted state shows red. The mapping is
 * one-way only.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using FenraTor.Scoreboard.Services.DLine;

namespace FenraTor.Scoreboard.Converters
{
    public sealed class DLineStateToBrush : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value or a value of another type falls back to red, the same colour as
            // Disabled.
            if (!(value is DLineOutputState))
                return Brushes.Red;

            switch ((DLineOutputState)value)
            {
                case DLineOutputState.Configured:
                case DLineOutputState.Opening:
                    return Brushes.Green;

                case DLineOutputState.CommunicationError:
                    return Brushes.Orange;

                default:
                    return Brushes.Red;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
