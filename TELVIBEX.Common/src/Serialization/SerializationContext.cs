using System.Diagnostics.CodeAnalysis;

namespace TELVIBEX.Common.Serialization;

/// <summary>
/// State of one serialization pass: its scope, the errors met, services that objects look up by
/// type, the blob archive, and the instances a read created.
/// </summary>
public sealed class SerializationContext
{
    private readonly Dictionary<Type, object?> _Instances = new();
    private readonly List<object> _Created = new();
    private readonly List<string> _Errors = new();

    public SerializationContext() : this(SerializationScope.Default)
    {
    }

    public SerializationContext(SerializationScope scope)
    {
        Scope = scope;
    }

    public SerializationScope Scope { get; }

    /// <summary>Set by the code that loads a file when the load fails for a known reason.</summary>
    public SerializationResult Result { get; set; }

    public IBlobArchive? BlobArchive { get; set; }

    public bool HasErrors => _Errors.Count > 0;

    public IEnumerable<string> Errors => _Errors;

    public void AddErrors(string error)
    {
        _Errors.Add(error);
    }

    /// <summary>Stores a service under T, replacing an earlier one.</summary>
    public void SetInstance<T>(T instance)
    {
        _Instances[typeof(T)] = instance;
    }

    /// <summary>The service stored under T, else the first one stored that is a T.</summary>
    public T? GetInstance<T>()
    {
        return TryGetInstance(out T? instance) ? instance : default;
    }

    public bool TryGetInstance<T>([MaybeNullWhen(false)] out T instance)
    {
        if (_Instances.TryGetValue(typeof(T), out var exact) && exact is T found)
        {
            instance = found;
            return true;
        }
        foreach (var value in _Instances.Values)
        {
            if (value is T assignable)
            {
                instance = assignable;
                return true;
            }
        }
        instance = default;
        return false;
    }

    /// <summary>The objects this context's reads created that are a T, in creation order.</summary>
    public IEnumerable<T> GetInstanceList<T>()
    {
        return _Created.OfType<T>();
    }

    internal void AddCreated(object instance)
    {
        _Created.Add(instance);
    }
}
