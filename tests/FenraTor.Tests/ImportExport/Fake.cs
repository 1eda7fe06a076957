using System.Reflection;

namespace FenraTor.Tests.ImportExport;

/// <summary>Interface stand-in: a call returns the value given under the member's name (without "get_"), else the default.</summary>
public class Fake : DispatchProxy
{
    private IReadOnlyDictionary<string, object> _values;

    public static T Of<T>(params (string Member, object Value)[] values) where T : class
    {
        var proxy = Create<T, Fake>();
        ((Fake)(object)proxy)._values = values.ToDictionary(x => x.Member, x => x.Value);
        return proxy;
    }

    protected override object Invoke(MethodInfo method, object[] args) =>
        _values.TryGetValue(method.Name.StartsWith("get_") ? method.Name[4..] : method.Name, out var value) ? value
        : method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
}
