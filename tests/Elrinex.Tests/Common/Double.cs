using System.Reflection;

namespace Elrinex.Tests.Common;

/// <summary>
/// A test double of an interface: a call goes to the handler named after the member ("get_Name" for a property
/// getter; a handler sets each out argument in the array it is given), any other call returns the default.
/// </summary>
public class Double<T> : DispatchProxy where T : class
{
    private Dictionary<string, Func<object?[], object?>> _members = new();

    public static T Of(Dictionary<string, Func<object?[], object?>> members)
    {
        var proxy = Create<T, Double<T>>();
        ((Double<T>)(object)proxy)._members = members;
        return proxy;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args) =>
        _members.TryGetValue(method!.Name, out var member) ? member(args ?? [])
        : method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
}
