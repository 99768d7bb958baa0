using System.Windows.Input;
using TELVIBEX.Presentation;

namespace TELVIBEX.Interaction;

/// <summary>
/// 快捷键绑定。
/// </summary>
public sealed class Shortcut
{
    /// <summary>
    /// 触发按键。
    /// </summary>
    public Key Key { get; }

    /// <summary>
    /// 附加修饰键（Ctrl/Alt/Shift/Win）。
    /// </summary>
    public ModifierKeys ModifierKeys { get; }

    /// <summary>
    /// 被触发的命令。
    /// </summary>
    public IActionCommand Command { get; }

    /// <summary>
    /// 传给命令的参数（可为 null）。
    /// </summary>
    public object Parameter { get; }

    /// <summary>
    /// 创建快捷键绑定。
    /// </summary>
    /// <param name="key">触发按键</param>
    /// <param name="command">要触发的命令</param>
    /// <param name="parameter">命令参数，可为空</param>
    public Shortcut(Key key, IActionCommand command, object parameter = null)
        : this(key, ModifierKeys.None, command, parameter)
    {
    }

    /// <summary>
    /// 创建包含修饰键的快捷键绑定。
    /// </summary>
    /// <param name="key">触发按键</param>
    /// <param name="modifierKeys">附加修饰键</param>
    /// <param name="command">要触发的命令</param>
    /// <param name="parameter">命令参数，可为空</param>
    public Shortcut(Key key, ModifierKeys modifierKeys, IActionCommand command, object parameter = null)
    {
        // No argument is checked, and ShortcutGesture passes a null command for display-only
        // instances.
        Key = key;
        ModifierKeys = modifierKeys;
        Command = command;
        Parameter = parameter;
    }

    /// <summary>
    /// 获取修饰键与按键各自的显示文本。
    /// </summary>
    public System.Collections.Generic.IEnumerable<string> GetKeyStrings()
    {
        // Key.None yields nothing even when modifiers are set, so GetKeyString returns an empty
        // string.
        if (Key == Key.None)
        {
            yield break;
        }

        // The order is fixed as Win, Ctrl, Alt, Shift, then the key.
        if (ModifierKeys.HasFlag(ModifierKeys.Windows))
        {
            yield return "Win";
        }
        if (ModifierKeys.HasFlag(ModifierKeys.Control))
        {
            yield return "Ctrl";
        }
        if (ModifierKeys.HasFlag(ModifierKeys.Alt))
        {
            yield return "Alt";
        }
        if (ModifierKeys.HasFlag(ModifierKeys.Shift))
        {
            yield return "Shift";
        }

        // The enum name is used as-is, so Key.D1 shows as "D1", and Ctrl+Shift+S joined by " + "
        // gives "Ctrl + Shift + S".
        yield return Key.ToString();
    }

    /// <summary>
    /// 获取界面显示的快捷键文本。
    /// </summary>
    /// <param name="separator">修饰键与按键之间的分隔符</param>
    public string GetKeyString(string separator = " ") =>
        string.Join(separator, GetKeyStrings());
}
