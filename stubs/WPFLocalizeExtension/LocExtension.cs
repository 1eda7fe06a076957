// Stand-in for WPFLocalizeExtension's LocExtension ({lex:Loc Key}): gives the string for a key from the
// resx named by the ResxLocalizationProvider attached properties. A key may be written in full as
// "Assembly:Dictionary:Key" or "Dictionary:Key"; a key that is not found shows as its own name.
using System.Reflection;
using System.Windows;
using System.Windows.Markup;
using System.Xaml;
using WPFLocalizeExtension.Providers;

namespace WPFLocalizeExtension.Extensions
{
    [MarkupExtensionReturnType(typeof(object))]
    public class LocExtension : MarkupExtension
    {
        public LocExtension(string key) => Key = key;

        [ConstructorArgument("key")]
        public string Key { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            var target = serviceProvider?.GetService(typeof(IProvideValueTarget)) as IProvideValueTarget;
            // Inside a template the extension is kept and provides its value for each instance.
            if (target?.TargetObject != null && target.TargetObject is not DependencyObject && target.TargetProperty is not PropertyInfo)
                return this;
            var element = target?.TargetObject as DependencyObject;
            var root = (serviceProvider?.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider)?.RootObject as DependencyObject;
            string value = Lookup(Key, element, root);
            // An element not yet in its tree, with no root to read, looks again once it is loaded.
            if (value == null && element is FrameworkElement fe && target.TargetProperty is DependencyProperty dp)
                fe.Loaded += (_, _) => { if (Lookup(Key, fe, null) is string late) fe.SetValue(dp, late); };
            return value ?? Key;
        }

        /// <summary>The string for the key, or the key itself when it is not found.</summary>
        public static T GetLocalizedValue<T>(string key)
        {
            object value = Lookup(key, null, null) ?? key;
            return value is T t ? t : default;
        }

        private static string Lookup(string key, DependencyObject element, DependencyObject root)
        {
            if (string.IsNullOrEmpty(key)) return null;
            string[] parts = key.Split(':');
            string name = parts[^1];
            string dictionary = parts.Length > 1 ? parts[^2] : Find(ResxLocalizationProvider.DefaultDictionaryProperty, element, root) ?? ResxLocalizationProvider.LastDictionary;
            string assembly = parts.Length > 2 ? parts[^3] : Find(ResxLocalizationProvider.DefaultAssemblyProperty, element, root) ?? ResxLocalizationProvider.LastAssembly;
            return ResxLocalizationProvider.GetString(assembly, dictionary, name);
        }

        private static string Find(DependencyProperty property, DependencyObject element, DependencyObject root) =>
            ResxLocalizationProvider.FindUp(element, property) ?? ResxLocalizationProvider.FindUp(root, property);
    }
}
