/*
 * Attribute holding a single byte flag for classes, structs, methods, interfaces and delegates, at
 * most one per target and not inherited. The constructor stores the flag as given.
 */
namespace System.Runtime.CompilerServices
{
    [global::Microsoft.CodeAnalysis.Embedded]
    [global::System.AttributeUsage(
        global::System.AttributeTargets.Class |
        global::System.AttributeTargets.Struct | 
        global::System.AttributeTargets.Method |
        global::System.AttributeTargets.Interface | 
        global::System.AttributeTargets.Delegate, 
        AllowMultiple = false, 
        Inherited = false)]
    internal sealed partial class NullableContextAttribute : Attribute
    {
        public NullableContextAttribute(byte flag)
        {
            Flag = flag;
        }
    }
}
