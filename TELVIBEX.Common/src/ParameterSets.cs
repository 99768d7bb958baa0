using System.ComponentModel;
using TELVIBEX.Common.Serialization;

namespace TELVIBEX.Common;

/// <summary>
/// The application's parameter sets, one instance per set type, created on first use. The
/// storable values of all sets are saved as one settings document (a map of set type to a map of
/// parameter name to value text); values read for a set that does not exist yet are applied when
/// it is created. Bindings can reach a created set by its type name
/// (<c>Parameters.ViewportParameterSet.ProjectionType</c>).
/// </summary>
[SerializeType]
public sealed class ParameterSets : ICustomTypeDescriptor
{
    private readonly object _Gate = new();
    private readonly Dictionary<Type, ParameterSet> _Sets = new();
    private readonly Dictionary<string, Dictionary<string, string>> _Pending = new(StringComparer.Ordinal);

    /// <summary>
    /// Raised when a parameter of any set changes.
    /// </summary>
    public event Action<ParameterSet, string>? ParameterChanged;

    /// <summary>
    /// The set of that type, created (with its stored values applied) on first use.
    /// </summary>
    public T Get<T>() where T : ParameterSet, new()
    {
        lock (_Gate)
        {
            if (_Sets.TryGetValue(typeof(T), out var existing))
                return (T)existing;
            var set = new T();
            if (_Pending.Remove(KeyOf(typeof(T)), out var stored))
                Apply(set, stored);
            set.ParameterChanged += _OnParameterChanged;
            _Sets.Add(typeof(T), set);
            return set;
        }
    }

    [SerializeMember]
    private Dictionary<string, Dictionary<string, string>> Values
    {
        get
        {
            lock (_Gate)
            {
                var values = new Dictionary<string, Dictionary<string, string>>(_Pending, StringComparer.Ordinal);
                foreach (var (type, set) in _Sets.OrderBy(pair => KeyOf(pair.Key), StringComparer.Ordinal))
                {
                    var stored = new Dictionary<string, string>(StringComparer.Ordinal);
                    foreach (var parameter in set.Parameters)
                    {
                        if (parameter.Flags.HasFlag(Parameter.ParameterFlags.Storable)
                            && parameter.ToInvariantString() is { } text)
                            stored[parameter.Name] = text;
                    }
                    if (stored.Count > 0)
                        values[KeyOf(type)] = stored;
                }
                return values;
            }
        }
        set
        {
            lock (_Gate)
            {
                foreach (var (key, stored) in value ?? new())
                {
                    var set = _Sets.FirstOrDefault(pair => KeyOf(pair.Key) == key).Value;
                    if (set != null)
                        Apply(set, stored);
                    else
                        _Pending[key] = stored;
                }
            }
        }
    }

    private static string KeyOf(Type type) => type.FullName ?? type.Name;

    /// <summary>
    /// Only storable parameters take stored values; unknown names and unreadable text are skipped.
    /// </summary>
    private static void Apply(ParameterSet set, Dictionary<string, string> stored)
    {
        foreach (var (name, text) in stored)
        {
            if (set[name] is { } parameter && parameter.Flags.HasFlag(Parameter.ParameterFlags.Storable))
                parameter.TrySetFromInvariantString(text);
        }
    }

    private void _OnParameterChanged(ParameterSet set, string name) => ParameterChanged?.Invoke(set, name);

    // Bindings see the created sets as properties named after their types.

    PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties() =>
        ((ICustomTypeDescriptor)this).GetProperties(null);

    PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties(Attribute[]? attributes)
    {
        var properties = TypeDescriptor.GetProperties(this, attributes, noCustomTypeDesc: true)
            .Cast<PropertyDescriptor>().ToList();
        lock (_Gate)
        {
            foreach (var set in _Sets.Values)
                properties.Add(new SetDescriptor(set));
        }
        return new PropertyDescriptorCollection(properties.ToArray(), readOnly: true);
    }

    AttributeCollection ICustomTypeDescriptor.GetAttributes() => TypeDescriptor.GetAttributes(this, true);
    string? ICustomTypeDescriptor.GetClassName() => TypeDescriptor.GetClassName(this, true);
    string? ICustomTypeDescriptor.GetComponentName() => TypeDescriptor.GetComponentName(this, true);
    TypeConverter ICustomTypeDescriptor.GetConverter() => TypeDescriptor.GetConverter(this, true);
    EventDescriptor? ICustomTypeDescriptor.GetDefaultEvent() => TypeDescriptor.GetDefaultEvent(this, true);
    PropertyDescriptor? ICustomTypeDescriptor.GetDefaultProperty() => TypeDescriptor.GetDefaultProperty(this, true);
    object? ICustomTypeDescriptor.GetEditor(Type editorBaseType) => TypeDescriptor.GetEditor(this, editorBaseType, true);
    EventDescriptorCollection ICustomTypeDescriptor.GetEvents() => TypeDescriptor.GetEvents(this, true);
    EventDescriptorCollection ICustomTypeDescriptor.GetEvents(Attribute[]? attributes) =>
        TypeDescriptor.GetEvents(this, attributes, true);
    object? ICustomTypeDescriptor.GetPropertyOwner(PropertyDescriptor? pd) => this;

    private sealed class SetDescriptor : PropertyDescriptor
    {
        private readonly ParameterSet _Set;

        public SetDescriptor(ParameterSet set) : base(set.GetType().Name, null) => _Set = set;

        public override Type ComponentType => typeof(ParameterSets);
        public override bool IsReadOnly => true;
        public override Type PropertyType => _Set.GetType();
        public override bool CanResetValue(object component) => false;
        public override object GetValue(object? component) => _Set;
        public override void ResetValue(object component) { }
        public override void SetValue(object? component, object? value) => throw new NotSupportedException();
        public override bool ShouldSerializeValue(object component) => false;
    }
}
