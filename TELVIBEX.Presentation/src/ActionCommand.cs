using System.Windows.Data;
using System.Windows.Input;

namespace TELVIBEX.Presentation;

/// <summary>
/// A command that also describes itself for menus, toolbars, tooltips and the shortcut lists.
/// Each text is asked for the command parameter it is shown with; null means "not set".
/// </summary>
public interface IActionCommand : ICommand
{
    string GetHeader(object parameter);

    string GetTitle(object parameter);

    string GetDescription(object parameter);

    string GetIcon(object parameter);

    string GetShortcut(object parameter);

    Binding GetIsCheckedBinding(object parameter);
}

/// <summary>
/// A parameterless action command. The texts are functions so that they follow the current
/// language; Icon names an icon of the icon theme (see <see cref="IconThemeManager"/>).
/// </summary>
public class ActionCommand : RelayCommand, IActionCommand
{
    public ActionCommand(Action execute, Func<bool> canExecute = null)
        : base(execute, canExecute)
    {
    }

    public Func<string> Header { get; set; }

    public Func<string> Title { get; set; }

    public Func<string> Description { get; set; }

    public Func<string> Icon { get; set; }

    /// <summary>
    /// The gesture text shown next to the command, e.g. "Ctrl+H".
    /// </summary>
    public string Shortcut { get; set; }

    public string HelpTopic { get; set; }

    /// <summary>
    /// Checked state of toggle items; null for a plain command.
    /// </summary>
    public Binding IsCheckedBinding { get; set; }

    /// <summary>
    /// False keeps the command out of the history of executed commands.
    /// </summary>
    public bool TrackInHistory { get; set; } = true;

    /// <summary>
    /// Runs the action; once it returned, a tracked command goes into <see cref="CommandHistory"/>.
    /// </summary>
    public override void Execute()
    {
        base.Execute();
        if (TrackInHistory)
            CommandHistory.Record(this, null);
    }

    public string GetHeader(object parameter) => Header?.Invoke();

    public string GetTitle(object parameter) => Title?.Invoke();

    public string GetDescription(object parameter) => Description?.Invoke();

    public string GetIcon(object parameter) => Icon?.Invoke();

    public string GetShortcut(object parameter) => Shortcut;

    public Binding GetIsCheckedBinding(object parameter) => IsCheckedBinding;
}

/// <summary>
/// An action command with a typed parameter; its texts and checked state depend on the parameter
/// (e.g. one command for each projection type).
/// </summary>
public class ActionCommand<T> : RelayCommand<T>, IActionCommand
{
    public ActionCommand(Action<T> execute, Func<T, bool> canExecute = null)
        : base(execute, canExecute)
    {
    }

    public ActionCommand(Action<T> execute, Func<bool> canExecute)
        : base(execute, canExecute)
    {
    }

    public Func<T, string> Header { get; set; }

    public Func<T, string> Title { get; set; }

    public Func<T, string> Description { get; set; }

    public Func<T, string> Icon { get; set; }

    public string Shortcut { get; set; }

    public string HelpTopic { get; set; }

    public Func<T, Binding> IsCheckedBinding { get; set; }

    public bool TrackInHistory { get; set; } = true;

    public override void Execute(T parameter)
    {
        base.Execute(parameter);
        if (TrackInHistory)
            CommandHistory.Record(this, parameter);
    }

    public string GetHeader(object parameter) => Ask(Header, parameter);

    public string GetTitle(object parameter) => Ask(Title, parameter);

    public string GetDescription(object parameter) => Ask(Description, parameter);

    public string GetIcon(object parameter) => Ask(Icon, parameter);

    public string GetShortcut(object parameter) => Shortcut;

    public Binding GetIsCheckedBinding(object parameter) => Ask(IsCheckedBinding, parameter);

    /// <summary>
    /// A parameter that can't be read as T is asked as default(T).
    /// </summary>
    private static TResult Ask<TResult>(Func<T, TResult> text, object parameter) where TResult : class
    {
        if (text == null)
            return null;
        TryConvert(parameter, out T value);
        return text(value);
    }
}
