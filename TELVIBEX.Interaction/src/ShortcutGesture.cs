/*
 * A serializable key plus modifiers pair. Display reuses Shortcut's formatting with no command,
 * giving "Ctrl + Shift + S" for Control|Shift with S, and an empty string when Key is None.
 */
using System.Windows.Input;
using TELVIBEX.Common.Serialization;

namespace TELVIBEX.Interaction;

[SerializeType]
public sealed class ShortcutGesture
{
    [SerializeMember] public Key Key { get; set; }
    [SerializeMember] public ModifierKeys Modifiers { get; set; }

    public ShortcutGesture Copy() => new()
    {
        Key = Key,
        Modifiers = Modifiers
    };

    public string Display =>
        Key == Key.None
            ? ""
            : new Shortcut(
                Key,
                Modifiers,
                command: null,
                parameter: null)
                .GetKeyString(" + ");
}
