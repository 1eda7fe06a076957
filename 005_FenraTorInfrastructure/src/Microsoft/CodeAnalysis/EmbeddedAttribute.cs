/*
 * Empty sealed marker attribute, itself tagged with Embedded, which the nullable attributes here
 * carry.
 */
namespace Microsoft.CodeAnalysis
{
    [global::Microsoft.CodeAnalysis.Embedded]
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class EmbeddedAttribute : global::System.Attribute
    {
    }
}
