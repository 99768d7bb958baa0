using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Common;

/// <summary>
/// One named, typed setting of a <see cref="ParameterSet"/>, with a default, a description for
/// the options pages and hints for its editor (units, limits, steps).
/// </summary>
public abstract class Parameter : INotifyPropertyChanged
{
    [Flags]
    public enum ParameterFlags
    {
        None = 0,
        /// <summary>The value is saved with the application settings.</summary>
        Storable = 1 << 0,
        /// <summary>A change takes effect only after a restart.</summary>
        PersistWhenChanged = 1 << 1,
    }

    public string Name { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;

    public string Description { get; init; } = string.Empty;

    public ParameterFlags Flags { get; init; }

    public Dictionary<string, object>? EditorHints { get; init; }

    public abstract Type ParameterType { get; }

    /// <summary>
    /// The value as an object, for code that handles parameters of any type. Internal so that the
    /// typed Value of <see cref="Parameter{T}"/> is the only public one.
    /// </summary>
    internal object? Value
    {
        get => BoxedValue;
        set => BoxedValue = value;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    internal event Action<Parameter>? ValueChanged;

    public abstract void ResetToDefault();

    private protected abstract object? BoxedValue { get; set; }

    /// <summary>
    /// The value in the invariant culture, as stored in the settings.
    /// </summary>
    internal string? ToInvariantString() =>
        TypeDescriptor.GetConverter(ParameterType).ConvertToInvariantString(BoxedValue);

    /// <summary>
    /// Sets the value from its stored text. Text that does not convert leaves the value as it is.
    /// </summary>
    internal bool TrySetFromInvariantString(string? text)
    {
        if (text == null)
            return false;
        try
        {
            BoxedValue = TypeDescriptor.GetConverter(ParameterType).ConvertFromInvariantString(text);
            return true;
        }
        catch (Exception ex) when (ex is FormatException or NotSupportedException or ArgumentException
                                       or InvalidCastException or OverflowException)
        {
            return false;
        }
    }

    private protected void OnValueChanged([CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        ValueChanged?.Invoke(this);
    }
}

public class Parameter<T> : Parameter
{
    private T _Value = default!;
    private bool _HasValue;

    /// <summary>
    /// The value until one is set, and the value ResetToDefault returns to.
    /// </summary>
    public T DefaultValue { get; init; } = default!;

    public override Type ParameterType => typeof(T);

    public new T Value
    {
        get => _HasValue ? _Value : DefaultValue;
        set
        {
            if (EqualityComparer<T>.Default.Equals(Value, value))
                return;
            _Value = value;
            _HasValue = true;
            OnValueChanged();
        }
    }

    public override void ResetToDefault() => Value = DefaultValue;

    private protected override object? BoxedValue
    {
        get => Value;
        set => Value = (T)value!;
    }
}
