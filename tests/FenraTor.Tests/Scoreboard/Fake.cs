// Test stand-in for the scoreboard's interfaces (app context, application clock): properties keep what is set and
// raise PropertyChanged, events keep their handlers so a test can raise them.
using System.ComponentModel;
using System.Reflection;

namespace FenraTor.Tests.Scoreboard;

public class Fake : DispatchProxy
{
    public readonly Dictionary<string, object> Values = [];
    private readonly Dictionary<string, Delegate> _handlers = [];

    public static T Create<T>() where T : class => DispatchProxy.Create<T, Fake>();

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
            case "get" when Values.TryGetValue(name, out var value): return value;
        }
        return method.ReturnType == typeof(void) || !method.ReturnType.IsValueType ? null : Activator.CreateInstance(method.ReturnType);
    }
}
