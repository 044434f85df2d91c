/*
 * Builds interface test doubles on DispatchProxy. Create makes the proxy, whose backing instance
 * is the Stub itself. Of presets handlers by member name. Each call to the proxy is logged under a
 * lock, and null out parameters are filled with defaults. The call is then answered by the handler
 * for that name, or by Default of the return type. Handlers match by name alone, so overloads
 * share one handler.
 */
using System.Reflection;

namespace Elrinex.Tests;

/// <summary>Test double of an interface: records each call and answers with the handler set for a member
/// name (property getters are "get_Name"), else with the return type's default (a completed task for tasks).</summary>
public class Stub<T> : DispatchProxy where T : class
{
    public Dictionary<string, Func<object?[], object?>> On { get; } = new();
    public List<(string Name, object?[] Args)> Calls { get; } = new();

    public static (T Object, Stub<T> Stub) Create()
    {
        var proxy = DispatchProxy.Create<T, Stub<T>>();
        // The proxy object is itself the Stub instance, so the same reference is returned under
        // both types.
        return (proxy, (Stub<T>)(object)proxy);
    }

    public static T Of(Dictionary<string, Func<object?[], object?>> members)
    {
        var (proxy, stub) = Create();
        foreach (var (name, answer) in members) stub.On[name] = answer;
        return proxy;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        args ??= [];
        lock (Calls) Calls.Add((method!.Name, args));
        var parameters = method.GetParameters();
        for (var i = 0; i < parameters.Length; i++)
            if (parameters[i].IsOut && args[i] is null)
                args[i] = Default(parameters[i].ParameterType.GetElementType()!);
        return On.TryGetValue(method.Name, out var answer) ? answer(args) : Default(method.ReturnType);
    }

    /// <summary>
    /// Recurses for Task&lt;T&gt;. For example, Task&lt;int&gt; gives Task.FromResult(0) and
    /// Task&lt;string&gt; gives a completed task of null; void gives null.
    /// </summary>
    private static object? Default(Type type) =>
        type == typeof(void) ? null
        : type == typeof(Task) ? Task.CompletedTask
        : type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>)
            ? typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(type.GetGenericArguments()[0])
                .Invoke(null, [Default(type.GetGenericArguments()[0])])
        : type.IsValueType ? Activator.CreateInstance(type) : null;
}
