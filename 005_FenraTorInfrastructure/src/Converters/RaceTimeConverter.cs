// Shows a decimal race time in a DataGrid column and reads an edit back.
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using FenraTor.Infrastructure.Extensions;
using FenraTor.Infrastructure.ResultEditing;

namespace FenraTor.Infrastructure.Converters
{
    public class RaceTimeConverter : IValueConverter
    {
        /// <summary>Number of decimals shown.</summary>
        public int Scale { get; set; } = 2;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A cell without a time (DBNull) stays empty.
            return value is decimal time ? time.ToDisplayTime(Scale) : string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A cleared cell goes back as DBNull, which the lap table ignores; "0" deletes the lap.
            if (string.IsNullOrWhiteSpace(value as string))
                return DBNull.Value;
            return PassingTimeInput.TryParse((string)value, out var time, out _) ? time : DependencyProperty.UnsetValue;
        }
    }
}
