using System.Windows.Input;

namespace TELVIBEX.Presentation;

/// <summary>
/// Makes every bound command ask CanExecute again, e.g. after a state change that came without
/// user input.
/// </summary>
public static class CommandRequery
{
    public static void Refresh() => CommandManager.InvalidateRequerySuggested();
}
