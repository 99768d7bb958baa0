using System.Windows.Input;

namespace TELVIBEX.Presentation;

/// <summary>
/// A command that runs a delegate. CanExecuteChanged follows WPF's requery (see
/// <see cref="CommandRequery"/>), so bound buttons re-ask CanExecute after input and on Refresh.
/// </summary>
public class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool> _canExecute;

    public RelayCommand(Action execute, Func<bool> canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// Without a can-execute delegate the command is always enabled.
    /// </summary>
    public bool CanExecute() => _canExecute == null || _canExecute();

    /// <summary>
    /// Runs the action whether or not CanExecute holds; callers ask CanExecute first.
    /// </summary>
    public virtual void Execute() => _execute();

    public bool CanExecute(object parameter) => CanExecute();

    public void Execute(object parameter) => Execute();

    public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
}

/// <summary>
/// A command that runs a delegate with a typed parameter.
/// </summary>
public class RelayCommand<T> : ICommand
{
    private readonly Action<T> _execute;
    private readonly Func<T, bool> _canExecute;

    public RelayCommand(Action<T> execute, Func<T, bool> canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public RelayCommand(Action<T> execute, Func<bool> canExecute)
        : this(execute, canExecute == null ? null : _ => canExecute())
    {
    }

    public event EventHandler CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(T parameter) => _canExecute == null || _canExecute(parameter);

    public virtual void Execute(T parameter) => _execute(parameter);

    /// <summary>
    /// A parameter that can't be read as T (e.g. null for a value type) disables the command.
    /// </summary>
    bool ICommand.CanExecute(object parameter) => TryConvert(parameter, out T value) && CanExecute(value);

    void ICommand.Execute(object parameter)
    {
        if (TryConvert(parameter, out T value))
            Execute(value);
    }

    public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();

    /// <summary>
    /// Reads a command parameter as T. XAML passes CommandParameter as a string, so a string is
    /// parsed into an enum T or changed into another convertible T.
    /// </summary>
    protected static bool TryConvert(object parameter, out T value)
    {
        if (parameter is T typed)
        {
            value = typed;
            return true;
        }
        value = default;
        if (parameter == null)
            return !typeof(T).IsValueType || Nullable.GetUnderlyingType(typeof(T)) != null;
        Type target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        try
        {
            if (target.IsEnum && parameter is string name)
                value = (T)Enum.Parse(target, name);
            else if (parameter is IConvertible && typeof(IConvertible).IsAssignableFrom(target))
                value = (T)System.Convert.ChangeType(parameter, target, System.Globalization.CultureInfo.InvariantCulture);
            else
                return false;
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or InvalidCastException or OverflowException)
        {
            return false;
        }
    }
}
