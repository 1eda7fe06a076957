// The colour of a skater's armband.
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using FenraTor.DAL.Entities;

namespace FenraTor.Infrastructure.Converters
{
    /// <summary>
    /// Works one way, from an Armbands value to a Color for a binding.
    /// </summary>
    public class RaceArmbandConverter : IValueConverter
    {
        /// <summary>Every armband gives a Color; no armband gives gray.</summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // These constant patterns match only a boxed Armbands value. A null, an int, a string
            // such as "Red" or an unlisted enum value all fall through to gray.
            return value switch
            {
                Armbands.White => Colors.White,
                Armbands.Red => Colors.Red,
                Armbands.Yellow => Colors.Yellow,
                Armbands.Blue => Colors.Blue,
                Armbands.Purple => Colors.Purple,
                Armbands.Green => Colors.Green,
                _ => Colors.Gray
            };
        }

        /// <summary>
        /// Throws, so only one-way bindings can use this converter.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
