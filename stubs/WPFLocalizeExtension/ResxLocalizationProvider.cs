// Stand-in for WPFLocalizeExtension's ResxLocalizationProvider: the DefaultAssembly/DefaultDictionary
// attached properties and the lookup of a key in the resx they name, through its ResourceManager.
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Windows;
using System.Windows.Media;

namespace WPFLocalizeExtension.Providers
{
    public static class ResxLocalizationProvider
    {
        public static readonly DependencyProperty DefaultAssemblyProperty = DependencyProperty.RegisterAttached(
            "DefaultAssembly", typeof(string), typeof(ResxLocalizationProvider),
            new PropertyMetadata(null, (_, e) => LastAssembly = (string)e.NewValue ?? LastAssembly));

        public static readonly DependencyProperty DefaultDictionaryProperty = DependencyProperty.RegisterAttached(
            "DefaultDictionary", typeof(string), typeof(ResxLocalizationProvider),
            new PropertyMetadata(null, (_, e) => LastDictionary = (string)e.NewValue ?? LastDictionary));

        private static readonly ConcurrentDictionary<string, ResourceManager> Managers = new();

        /// <summary>The values set last on any element: used when a key names no assembly or dictionary and no element carries one.</summary>
        internal static string LastAssembly { get; private set; }
        internal static string LastDictionary { get; private set; }

        public static void SetDefaultAssembly(DependencyObject obj, string value) => obj.SetValue(DefaultAssemblyProperty, value);
        public static void SetDefaultDictionary(DependencyObject obj, string value) => obj.SetValue(DefaultDictionaryProperty, value);

        /// <summary>Walks up the logical (else visual) tree from the element for the nearest value set of the property.</summary>
        internal static string FindUp(DependencyObject element, DependencyProperty property)
        {
            for (var d = element; d != null; d = LogicalTreeHelper.GetParent(d) ?? (d is Visual ? VisualTreeHelper.GetParent(d) : null))
                if (d.GetValue(property) is string value) return value;
            return null;
        }

        /// <summary>The string for the key in the named assembly's resx, or null when the resx or the key is missing.</summary>
        internal static string GetString(string assembly, string dictionary, string key)
        {
            if (string.IsNullOrEmpty(assembly) || string.IsNullOrEmpty(dictionary) || string.IsNullOrEmpty(key)) return null;
            var manager = Managers.GetOrAdd(assembly + ":" + dictionary, _ => CreateManager(assembly, dictionary));
            try { return manager?.GetString(key); }
            catch (MissingManifestResourceException) { return null; }
        }

        /// <summary>
        /// The project keeps its strings in &lt;Assembly&gt;.Resources.I18N.&lt;Dictionary&gt;; any other resource of
        /// the dictionary's name in the assembly serves when that one is absent.
        /// </summary>
        private static ResourceManager CreateManager(string assemblyName, string dictionary)
        {
            var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == assemblyName);
            if (assembly == null)
            {
                try { assembly = Assembly.Load(assemblyName); }
                catch (IOException) { return null; }
            }
            string baseName = $"{assemblyName}.Resources.I18N.{dictionary}";
            var names = assembly.GetManifestResourceNames();
            if (!names.Contains(baseName + ".resources"))
                baseName = names.FirstOrDefault(n => n.EndsWith("." + dictionary + ".resources", StringComparison.Ordinal))
                    ?.Replace(".resources", string.Empty) ?? baseName;
            return new ResourceManager(baseName, assembly);
        }
    }
}
