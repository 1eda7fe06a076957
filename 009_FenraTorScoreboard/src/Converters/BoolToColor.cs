/*
 * Turns a bool binding into a WPF brush, with true giving a highlight colour and false a base
 * colour. Both colours are looked up by name through System.Drawing and copied channel by channel
 * into a WPF Media colour. Only one-way binding works, because converting back throws.
 */
using System.Drawing;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using FenraTor.Scoreboard.ViewModels.Scoreboard;

namespace FenraTor.Scoreboard.Converters
{
    [ValueConversion(typeof(bool), typeof(SolidColorBrush))]
    public class BoolToColor : IValueConverter
    {
        /// <summary>
        /// Named colour used for false values; when it is null or empty, the system Control colour
        /// is used instead.
        /// </summary>
        public string BaseColorName
        {
            get;
            set;
        }
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var defaultColor = string.IsNullOrEmpty(BaseColorName) ? SystemColors.Control : System.Drawing.Color.FromName(BaseColorName);            
            var backgroundColor = System.Windows.Media.Colors.DarkRed;
            // The converter parameter is read as a colour name and replaces dark red for true
            // values; a parameter that is not a string makes the cast throw.
            if (parameter != null)
            {
                var color = System.Drawing.Color.FromName((string)parameter);
                backgroundColor = System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
            }
            // The value must be a boxed bool; null or any other type throws here.
            if ((bool)value)
            {
                return new SolidColorBrush(backgroundColor);
            }
            return new SolidColorBrush(System.Windows.Media.Color.FromArgb(defaultColor.A, defaultColor.R, defaultColor.G,  defaultColor.B));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
