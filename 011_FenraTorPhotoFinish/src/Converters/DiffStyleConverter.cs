/*
 * One-way WPF converter that colours a time difference. Zero is white, differences grow from pale
 * pink toward red, and any difference over ten units at the lap-time precision gets a fixed
 * saturated red.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using FenraTor.PhotoFinish.Interfaces;
using Color=System.Windows.Media.Color;

namespace FenraTor.PhotoFinish.Converters;

public class DiffStyleConverter : IValueConverter
{
    private readonly IPhotoFinishAppContext _appContext;

    public DiffStyleConverter(IPhotoFinishAppContext appContext)
    {
        _appContext = appContext ?? throw new ArgumentNullException(nameof(appContext));
    }
    public object Convert(object value, Type targetType,
                     object parameter, CultureInfo culture)
    {
        var limit = (decimal)Math.Pow(10, _appContext?.LapTimePrecision ?? 3);
        // A null value counts as zero, and a boxed value that is not a decimal throws when
        // unboxed. With precision 3 the limit is 1000, so 0.004 becomes 4.
        var diff = Math.Abs(((decimal?)value) ?? 0) * limit;

        if (diff > 10)
        {
            // saturated red
            return new SolidColorBrush(Color.FromRgb(255, 96, 96));
        }
        else if (diff == 0)
        {
            return Brushes.White;

        }
        else
        {
            // scale 10..0 => 95..255
            var part = decimal.ToByte(95 + (160 - (16 * diff)));
            return new SolidColorBrush(Color.FromRgb(255, part, part));
        }
    }
    public object ConvertBack(object value, Type targetType,
                         object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
