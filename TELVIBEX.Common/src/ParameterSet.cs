using System.ComponentModel;

namespace TELVIBEX.Common;

/// <summary>
/// A group of settings. Subclasses register their parameters in the constructor and expose them
/// as typed properties; every change is reported through ParameterChanged with the parameter's
/// name and through PropertyChanged.
/// </summary>
public abstract class ParameterSet : INotifyPropertyChanged
{
    private readonly List<Parameter> _Parameters = new();
    private readonly Dictionary<string, Parameter> _ByName = new(StringComparer.Ordinal);

    public IReadOnlyList<Parameter> Parameters => _Parameters;

    /// <summary>
    /// The parameter of that name, or null.
    /// </summary>
    public Parameter? this[string name] =>
        name != null && _ByName.TryGetValue(name, out var parameter) ? parameter : null;

    public event Action<ParameterSet, string>? ParameterChanged;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Registers a parameter; names must be unique within the set.
    /// </summary>
    protected void AddParameter(Parameter parameter)
    {
        ArgumentNullException.ThrowIfNull(parameter);
        _ByName.Add(parameter.Name, parameter);
        _Parameters.Add(parameter);
        parameter.ValueChanged += _OnValueChanged;
    }

    private void _OnValueChanged(Parameter parameter)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(parameter.Name));
        ParameterChanged?.Invoke(this, parameter.Name);
    }
}
