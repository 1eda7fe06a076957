/*
 * Converts a byte array holding an encoded image into a WPF bitmap for one-way bindings; any other
 * value yields null, and converting back is refused.
 */
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace FenraTor.PhotoFinish.Converters;

public class BytesToImageFileConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object parameter, CultureInfo? culture)
    {
        if (value is not byte[] binaryImage)
        {
            return null;
        }


        using var mem = new MemoryStream(binaryImage);

        // OnLoad decodes the whole image during Create, so disposing the stream on return is fine.
        return BitmapFrame.Create(mem, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
    }

    public object? ConvertBack(object? value, Type targetType, object parameter, CultureInfo? culture)
    {
        throw new NotSupportedException();
    }
}
