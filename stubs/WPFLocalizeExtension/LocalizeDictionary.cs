// Stand-in for WPFLocalizeExtension's LocalizeDictionary: only the DesignCulture attached property the
// XAML sets; it names the culture a designer shows and changes nothing at run time (lookups use
// CultureInfo.CurrentUICulture).
using System.Windows;

namespace WPFLocalizeExtension.Engine
{
    public static class LocalizeDictionary
    {
        public static readonly DependencyProperty DesignCultureProperty = DependencyProperty.RegisterAttached(
            "DesignCulture", typeof(string), typeof(LocalizeDictionary), new PropertyMetadata(null));

        public static void SetDesignCulture(DependencyObject obj, string value) => obj.SetValue(DesignCultureProperty, value);
    }
}
