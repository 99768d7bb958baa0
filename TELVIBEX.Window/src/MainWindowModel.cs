using System.Windows.Input;
using TELVIBEX.Interaction;

namespace TELVIBEX.Window
{
    /// <summary>
    /// The main window's model (its DataContext). Keys that reach the window itself go to the
    /// shortcuts: first those of the application, then those of the workspace.
    /// </summary>
    public class MainWindowModel
    {
        /// <summary>
        /// True when a shortcut took the key.
        /// </summary>
        public bool GlobalKeyDown(KeyEventArgs e)
        {
            var shortcuts = InteractiveContext.Current?.ShortcutHandler;
            if (shortcuts is null)
                return false;
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            return shortcuts.KeyPressed("Application", key, Keyboard.Modifiers) ||
                   shortcuts.KeyPressed("Workspace", key, Keyboard.Modifiers);
        }
    }
}
