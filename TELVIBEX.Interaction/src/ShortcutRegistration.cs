/*
 * Describes one bindable command with its id, grouping, parameter and default gesture. Title falls
 * back from title to header to Id and strips underscores, so "_Save" becomes "Save". Default
 * builds a fresh gesture on every read.
 */
using System.Windows.Input;
using TELVIBEX.Presentation;

namespace TELVIBEX.Interaction;

public sealed record ShortcutRegistration(
    string Id,
    string Category,
    string Scope,
    IActionCommand Command,
    object Parameter,
    Key DefaultKey = Key.None,
    ModifierKeys DefaultModifiers = ModifierKeys.None,
    bool Editable = true)
{
    public string Title =>
        (Command.GetTitle(Parameter) ?? Command.GetHeader(Parameter) ?? Id)
        .Replace("_", "");

    public ShortcutGesture Default =>
        new()
        {
            Key = DefaultKey,
            Modifiers = DefaultModifiers
        };
}
