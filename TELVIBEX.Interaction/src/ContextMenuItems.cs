using System.Collections.ObjectModel;
using TELVIBEX.Presentation;

namespace TELVIBEX.Interaction;

/// <summary>
/// The entries a context menu shows, filled by the workspace, the current tool or the editor
/// (IContextMenuItemProvider) each time the menu opens. A menu binds its ItemsSource to it.
/// </summary>
public sealed class ContextMenuItems : ObservableCollection<ContextMenuItems.Item>
{
    /// <summary>
    /// One entry: a command with its parameter and header, or a separator (no command).
    /// </summary>
    public sealed class Item
    {
        internal Item(IActionCommand command, object parameter, string header)
        {
            Command = command;
            Parameter = parameter;
            Header = header ?? command?.GetHeader(parameter) ?? command?.GetTitle(parameter);
        }

        public IActionCommand Command { get; }

        public object Parameter { get; }

        public string Header { get; }

        public string Description => Command?.GetDescription(Parameter);

        public string Shortcut => Command?.GetShortcut(Parameter);

        public bool IsSeparator => Command == null;
    }

    /// <summary>
    /// Adds the command; its own header is shown unless another one is given.
    /// </summary>
    public void AddCommand(IActionCommand command, object parameter = null, string header = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        Add(new Item(command, parameter, header));
    }

    /// <summary>
    /// Adds a separator, unless the list is empty or already ends with one.
    /// </summary>
    public void AddSeparator()
    {
        if (Count == 0 || this[Count - 1].IsSeparator)
            return;
        Add(new Item(null, null, null));
    }
}
