using System.Collections.Concurrent;
using System.Reflection;

namespace LorriNo.Sync.Tests.Upload;

/// <summary>
/// Stands in for a contract whose implementation the client program holds: records each call and
/// answers from Answers, else with a default value (completed tasks included).
/// </summary>
public class Fake<T> : DispatchProxy where T : class
{
    public ConcurrentQueue<string> Calls { get; } = new();
    public Dictionary<string, Func<object?[], object?>> Answers { get; } = new();
    public T Object => (T)(object)this;

    public static Fake<T> Create() => (Fake<T>)(object)Create<T, Fake<T>>();

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        Calls.Enqueue($"{method!.Name}({string.Join(", ", args!)})");
        if (Answers.TryGetValue(method.Name, out var answer)) return answer(args!);
        var type = method.ReturnType;
        if (type == typeof(Task)) return Task.CompletedTask;
        if (!type.IsGenericType || type.GetGenericTypeDefinition() != typeof(Task<>)) return null;
        var result = type.GenericTypeArguments[0];
        return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(result)
            .Invoke(null, [result.IsValueType ? Activator.CreateInstance(result) : null]);
    }
}
