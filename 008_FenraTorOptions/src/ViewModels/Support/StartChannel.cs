/*
 * Start channel choices: C1 to C8 equal 1 to 8, while All and None take -1 and -2.
 */
using System.ComponentModel;


// Suppress other IntelliSense warnings
#pragma warning disable CS1591

namespace FenraTor.Options.ViewModels.Support;


public enum StartChannel
{
    All = -1,
    [Description("-")]
    None = -2,
    C1 = 1,
    C2 = 2,
    C3 = 3,
    C4 = 4,
    C5 = 5,
    C6 = 6,
    C7 = 7,
    C8 = 8
}
