using System;
using System.Globalization;
using System.Windows.Data;
using FenraTor.RaceController.Resources.I18N;

namespace FenraTor.RaceController.Views
{
    /// <summary>
    /// Shows the text that a resource key (such as a result tab's name) stands for; an unknown key
    /// shows as itself.
    /// </summary>
    public class ResourceKeyConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is string key ? Strings.ResourceManager.GetString(key, culture) ?? key : value;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
