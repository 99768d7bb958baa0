using System.Windows;

namespace TELVIBEX.Presentation;

/// <summary>
/// The buttons a task dialog offers; they combine, e.g. OK | Cancel.
/// </summary>
[Flags]
public enum TaskDialogCommonButtons
{
    OK = 1,
    Ok = OK,
    Yes = 2,
    No = 4,
    Cancel = 8,
    Close = 32,
    OKCancel = OK | Cancel,
    OkCancel = OKCancel,
}

public enum TaskDialogIcon
{
    Warning = 1,
    Error = 2,
    Information = 3,
}

/// <summary>
/// The button the user closed the dialog with.
/// </summary>
public enum TaskDialogResults
{
    OK = 1,
    Ok = OK,
    Cancel = 2,
    Yes = 6,
    No = 7,
    Close = 8,
}

/// <summary>
/// Message dialogs with a main instruction (title), a message, a window caption, a set of common
/// buttons and an icon. Shown as a standard message box.
/// </summary>
public static class TaskDialog
{
    /// <summary>
    /// Shows message under the heading title, in a window captioned caption.
    /// </summary>
    public static TaskDialogResults ShowMessage(System.Windows.Window owner, string title, string message, string caption,
        TaskDialogCommonButtons buttons, TaskDialogIcon icon)
    {
        string text = string.IsNullOrEmpty(title) ? message : title + Environment.NewLine + Environment.NewLine + message;
        bool yesNo = buttons.HasFlag(TaskDialogCommonButtons.Yes) || buttons.HasFlag(TaskDialogCommonButtons.No);
        bool cancel = buttons.HasFlag(TaskDialogCommonButtons.Cancel);
        MessageBoxButton button = yesNo
            ? (cancel ? MessageBoxButton.YesNoCancel : MessageBoxButton.YesNo)
            : (cancel && buttons != TaskDialogCommonButtons.Cancel ? MessageBoxButton.OKCancel : MessageBoxButton.OK);
        MessageBoxImage image = icon switch
        {
            TaskDialogIcon.Warning => MessageBoxImage.Warning,
            TaskDialogIcon.Error => MessageBoxImage.Error,
            TaskDialogIcon.Information => MessageBoxImage.Information,
            _ => MessageBoxImage.None,
        };
        MessageBoxResult result = owner != null
            ? MessageBox.Show(owner, text, caption ?? string.Empty, button, image)
            : MessageBox.Show(text, caption ?? string.Empty, button, image);
        return result switch
        {
            MessageBoxResult.Yes => TaskDialogResults.Yes,
            MessageBoxResult.No => TaskDialogResults.No,
            MessageBoxResult.Cancel or MessageBoxResult.None => TaskDialogResults.Cancel,
            // A single OK box stands for whichever one button was asked for.
            _ when buttons.HasFlag(TaskDialogCommonButtons.OK) => TaskDialogResults.OK,
            _ when buttons.HasFlag(TaskDialogCommonButtons.Close) => TaskDialogResults.Close,
            _ when buttons == TaskDialogCommonButtons.Cancel => TaskDialogResults.Cancel,
            _ => TaskDialogResults.OK,
        };
    }

    /// <summary>
    /// Shows message in a window captioned caption, without a separate heading.
    /// </summary>
    public static TaskDialogResults ShowMessage(System.Windows.Window owner, string message, string caption,
        TaskDialogCommonButtons buttons, TaskDialogIcon icon) =>
        ShowMessage(owner, null, message, caption, buttons, icon);
}
