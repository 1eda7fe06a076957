// Stand-in for WPFLocalizeExtension: maps both XAML namespaces the project writes onto this assembly.
using System.Windows.Markup;

[assembly: XmlnsDefinition("https://github.com/XAMLMarkupExtensions/WPFLocalizationExtension", "WPFLocalizeExtension.Extensions")]
[assembly: XmlnsDefinition("https://github.com/XAMLMarkupExtensions/WPFLocalizationExtension", "WPFLocalizeExtension.Providers")]
[assembly: XmlnsDefinition("https://github.com/XAMLMarkupExtensions/WPFLocalizeExtension", "WPFLocalizeExtension.Extensions")]
[assembly: XmlnsDefinition("https://github.com/XAMLMarkupExtensions/WPFLocalizeExtension", "WPFLocalizeExtension.Engine")]
[assembly: XmlnsDefinition("https://github.com/XAMLMarkupExtensions/WPFLocalizeExtension", "WPFLocalizeExtension.Providers")]
