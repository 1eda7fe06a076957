// Stand-in for WPFLocalizeExtension: maps the library's XAML namespace onto this assembly.
using System.Windows.Markup;

[assembly: XmlnsDefinition("https://github.com/XAMLMarkupExtensions/WPFLocalizationExtension", "WPFLocalizeExtension.Extensions")]
[assembly: XmlnsDefinition("https://github.com/XAMLMarkupExtensions/WPFLocalizationExtension", "WPFLocalizeExtension.Engine")]
[assembly: XmlnsDefinition("https://github.com/XAMLMarkupExtensions/WPFLocalizationExtension", "WPFLocalizeExtension.Providers")]
