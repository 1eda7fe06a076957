/*
 * Offers two code set choices, each carrying a Description text for display.
 */
using System.ComponentModel;


// Suppress other IntelliSense warnings
#pragma warning disable CS1591

namespace FenraTor.Options.ViewModels.Clocks;


public enum LynxCodeSets
{
    [Description("Single Byte")]
    SingleByte,


    [Description("Unicode")]
    Unicode
}
