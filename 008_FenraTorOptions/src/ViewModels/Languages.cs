/*
 * Lists selectable languages; Dutch and Russian carry native-name Description labels, English has
 * none.
 */
using System.ComponentModel;


// Suppress other IntelliSense warnings
#pragma warning disable CS1591

namespace FenraTor.Options.ViewModels;


public enum Languages
{
    English,

    [Description("Nederlands")]
    Dutch,

    [Description("Русский")]
    Russian
}
