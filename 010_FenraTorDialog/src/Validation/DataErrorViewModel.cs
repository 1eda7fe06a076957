// Written for FenraTor from its callers: validation base of the edit view models. Each property X is checked by a
// parameterless Validate<X>() method of a subclass (private or protected) that returns null when X is valid.
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Reflection;
using FenraTor.Infrastructure;

namespace FenraTor.Dialog.Validation;

public abstract class DataErrorViewModel : ViewModel, IDataErrorInfo
{
    private static readonly ConcurrentDictionary<Type, Dictionary<string, MethodInfo>> Validators = new();

    /// <summary>Error of the object as a whole; subclasses override it, null means none.</summary>
    public virtual string Error => null;

    /// <summary>The message of Validate<paramref name="columnName"/>(), or null when valid or not validated.</summary>
    public string this[string columnName] =>
        GetValidators().TryGetValue(columnName ?? "", out var method) ? Run(method) : null;

    /// <summary>True while any Validate method reports a message.</summary>
    public bool HasErrors => GetValidators().Values.Any(method => Run(method) != null);

    private string Run(MethodInfo method)
    {
        try
        {
            return (string)method.Invoke(this, null);
        }
        catch (TargetInvocationException e)
        {
            // A validator that cannot run yet (e.g. before the entity is loaded) counts as an error.
            return e.InnerException?.Message ?? e.Message;
        }
    }

    private Dictionary<string, MethodInfo> GetValidators() => Validators.GetOrAdd(GetType(), type =>
    {
        var methods = new Dictionary<string, MethodInfo>();
        // The most derived declaration wins; private methods of every subclass level are found.
        for (var t = type; t != null && t != typeof(DataErrorViewModel); t = t.BaseType)
        {
            foreach (var method in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (method.Name.Length > 8 && method.Name.StartsWith("Validate") && method.ReturnType == typeof(string)
                    && method.GetParameters().Length == 0 && !method.IsGenericMethodDefinition)
                    methods.TryAdd(method.Name.Substring(8), method);
            }
        }
        return methods;
    });
}
