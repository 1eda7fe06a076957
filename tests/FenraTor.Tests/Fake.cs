// Test stand-in for the project's interfaces: a member returns the value given or set under its name
// (without "get_"), setters raise PropertyChanged, events keep their handlers so a test can raise them;
// anything else returns the default.
using System.ComponentModel;
using System.Reflection;

namespace FenraTor.Tests;

public class Fake : DispatchProxy
{
    public readonly Dictionary<string, object> Values = [];
    private readonly Dictionary<string, Delegate> _handlers = [];

    public static T Of<T>(params (string Member, object Value)[] values) where T : class
    {
        var proxy = Create<T, Fake>();
        foreach (var (member, value) in values) ((Fake)(object)proxy).Values[member] = value;
        return proxy;
    }

    public void Raise(string eventName, object args) => _handlers.GetValueOrDefault(eventName)?.DynamicInvoke(this, args);

    protected override object Invoke(MethodInfo method, object[] args)
    {
        var split = method.Name.IndexOf('_');
        var name = method.Name[(split + 1)..];
        switch (split < 0 ? "" : method.Name[..split])
        {
            case "add": _handlers[name] = Delegate.Combine(_handlers.GetValueOrDefault(name), (Delegate)args[0]); return null;
            case "remove": _handlers[name] = Delegate.Remove(_handlers.GetValueOrDefault(name), (Delegate)args[0]); return null;
            case "set": Values[name] = args[0]; Raise(nameof(INotifyPropertyChanged.PropertyChanged), new PropertyChangedEventArgs(name)); return null;
        }
        return Values.TryGetValue(name, out var value) ? value
            : method.ReturnType == typeof(void) || !method.ReturnType.IsValueType ? null : Activator.CreateInstance(method.ReturnType);
    }
}
