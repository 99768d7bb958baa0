/*
 * Edits a working copy of a keyboard-shortcut profile for a fixed list of commands and pushes the
 * result to a handler. Each edit swaps in a fresh copy of Draft and validates the whole set. If
 * validation fails, the previous copy is put back, so a failed edit leaves Draft unchanged.
 * TryApply validates the draft, passes a copy to the save callback, and applies it to the handler
 * only when save returns null or empty.
 */
using System.Windows.Input;
using TELVIBEX.Resources.Localization;
namespace TELVIBEX.Interaction;
public sealed class ShortcutProfileEditor(IEnumerable<ShortcutRegistration> commands, ShortcutProfile profile)
{
 public IReadOnlyList<ShortcutRegistration> Commands { get; } = commands.ToArray();
 public ShortcutProfile Draft { get; private set; } = (profile ?? new ShortcutProfile()).Copy();
 /// <summary>
 /// Commands that are not editable, or that have no binding in Draft, fall back to their
 /// registration's default gesture.
 /// </summary>
 public ShortcutGesture Get(ShortcutRegistration command) => command.Editable && Draft.Bindings.TryGetValue(command.Id, out var gesture) ? gesture.Copy() : command.Default;
 public bool TrySet(ShortcutRegistration command, Key key, ModifierKeys modifiers, out string? error)
 {error=null; if(!command.Editable){error=WorkbookToolsText.T("FixedKeys");return false;} var next=Draft; Draft=Draft.Copy(); Draft.Bindings[command.Id]=new(){Key=key,Modifiers=key==Key.None?ModifierKeys.None:modifiers}; if(Validate(out error))return true; Draft=next; return false;}
 public bool Restore(ShortcutRegistration command, out string? error)
 {var next=Draft; Draft=Draft.Copy(); Draft.Bindings.Remove(command.Id); if(Validate(out error))return true; Draft=next; return false;}
 /// <summary>
 /// Unlike Restore, this removes the bindings without validating.
 /// </summary>
 public void RestoreAll() { var next=Draft.Copy(); foreach(var command in Commands) next.Bindings.Remove(command.Id); Draft=next; }
 /// <summary>
 /// Gestures with Key.None are skipped. A gesture is rejected if its key is undefined, a Windows,
 /// modifier, IME or system key, or its modifiers use bits above the low four. Editable commands
 /// cannot take Escape, or F1, F2 or F5 without modifiers. The second command sharing a key and
 /// modifiers reports a conflict that names the first.
 /// </summary>
 public bool Validate(out string? error)
 {error=null; var used=new Dictionary<(Key Key,ModifierKeys Modifiers),ShortcutRegistration>(); foreach(var command in Commands){var g=Get(command); if(g.Key==Key.None)continue; if(!Enum.IsDefined(g.Key)||(g.Key is Key.LWin or Key.RWin or >= Key.LeftShift and <= Key.RightAlt or Key.ImeProcessed or Key.System or Key.DeadCharProcessed)||(((int)g.Modifiers)&~0xf)!=0){error=WorkbookToolsText.T("InvalidShortcut");return false;} if(command.Editable&&(g.Key==Key.Escape||g.Modifiers==ModifierKeys.None&&g.Key is Key.F1 or Key.F2 or Key.F5)){error=WorkbookToolsText.T("FixedKeys");return false;} if(used.TryGetValue((g.Key,g.Modifiers),out var other)){error=string.Format(WorkbookToolsText.T("ShortcutConflict"),g.Display,other.Title);return false;} used.Add((g.Key,g.Modifiers),command);} return true;}
 public bool TryApply(ShortcutHandler handler, Func<ShortcutProfile,string?> save, out string? error)
 { if(!Validate(out error))return false; error=save(Draft.Copy()); if(!string.IsNullOrEmpty(error)) return false; Apply(handler); return true; }
 /// <summary>
 /// Each scope's shortcuts are replaced in one call per group.
 /// </summary>
 public void Apply(ShortcutHandler handler)
 {if(!Validate(out var error))throw new InvalidOperationException(error); foreach(var group in Commands.GroupBy(c=>c.Scope))handler.ReplaceShortcuts(group.Key,group.Select(c=>{var g=Get(c);return new Shortcut(g.Key,g.Modifiers,c.Command,c.Parameter);}));}
}
