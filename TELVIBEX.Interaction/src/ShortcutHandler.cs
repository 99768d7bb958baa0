using System.Windows.Input;

namespace TELVIBEX.Interaction;

/// <summary>
/// The keyboard shortcuts, grouped by scope ("Workspace", ...). A key press in a scope runs the
/// command of the first shortcut of that scope whose key and modifiers match, when the command can
/// run with its parameter.
/// </summary>
public sealed class ShortcutHandler
{
    private readonly Dictionary<string, List<Shortcut>> _Scopes = new(StringComparer.Ordinal);

    public IEnumerable<string> GetScopes() => _Scopes.Keys.ToArray();

    public IEnumerable<Shortcut> GetShortcutsForScope(string scope)
    {
        return scope != null && _Scopes.TryGetValue(scope, out var shortcuts)
            ? shortcuts.ToArray()
            : Array.Empty<Shortcut>();
    }

    /// <summary>
    /// The shortcuts given take the place of all shortcuts of the scope.
    /// </summary>
    public void ReplaceShortcuts(string scope, IEnumerable<Shortcut> shortcuts)
    {
        ArgumentNullException.ThrowIfNull(scope);
        _Scopes[scope] = shortcuts?.Where(s => s != null).ToList() ?? new List<Shortcut>();
    }

    /// <summary>
    /// True when a shortcut of the scope took the key press (its command ran).
    /// </summary>
    public bool KeyPressed(string scope, Key key, ModifierKeys modifierKeys)
    {
        if (scope == null || key == Key.None || !_Scopes.TryGetValue(scope, out var shortcuts))
            return false;
        foreach (var shortcut in shortcuts)
        {
            if (shortcut.Key != key || shortcut.ModifierKeys != modifierKeys || shortcut.Command == null)
                continue;
            if (!shortcut.Command.CanExecute(shortcut.Parameter))
                continue;
            shortcut.Command.Execute(shortcut.Parameter);
            return true;
        }
        return false;
    }
}
