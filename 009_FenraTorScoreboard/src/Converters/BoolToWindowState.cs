/*
 * Maps a bool to a window state in both directions: true gives Maximized and false gives Normal,
 * while converting back gives true only for Maximized, so Minimized also reads as false.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using FenraTor.Scoreboard.ViewModels.Scoreboard;

namespace FenraTor.Scoreboard.Converters
{
    [ValueConversion(typeof(bool), typeof(WindowState))]
    public class BoolToWindowState : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ((bool)value) ? WindowState.Maximized : WindowState.Normal;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ((WindowState)value) == WindowState.Maximized;
        }
    }
}
