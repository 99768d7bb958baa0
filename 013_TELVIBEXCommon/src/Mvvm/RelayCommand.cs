using System.Windows.Input;

namespace TELVIBEX.Common.Mvvm;

/// <summary>
/// A command that runs a delegate; CanExecuteChanged follows WPF's requery.
/// </summary>
public class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute() => _canExecute == null || _canExecute();

    public void Execute() => _execute();

    public bool CanExecute(object? parameter) => CanExecute();

    public void Execute(object? parameter) => Execute();

    public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
}
