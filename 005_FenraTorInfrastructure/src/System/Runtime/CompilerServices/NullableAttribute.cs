/*
 * Attribute carrying an array of byte flags for classes, properties, fields, events, parameters,
 * return values and generic parameters, at most one per target and not inherited. The single-byte
 * constructor wraps its flag in a one-element array, so both constructors store the same shape.
 */
namespace System.Runtime.CompilerServices
{
    [global::Microsoft.CodeAnalysis.Embedded]
    [global::System.AttributeUsage(
        global::System.AttributeTargets.Class | 
        global::System.AttributeTargets.Property | 
        global::System.AttributeTargets.Field | 
        global::System.AttributeTargets.Event | 
        global::System.AttributeTargets.Parameter | 
        global::System.AttributeTargets.ReturnValue | 
        global::System.AttributeTargets.GenericParameter, 
        AllowMultiple = false, 
        Inherited = false)]

    internal sealed partial class NullableAttribute : Attribute
    {
        public NullableAttribute(byte flag)
        {
            NullableFlags = new[] {flag};
        }

        public NullableAttribute(byte[] flags)
        {
            NullableFlags = flags;
        }
    }
}
