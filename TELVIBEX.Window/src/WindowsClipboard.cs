namespace TELVIBEX.Window;

/// <summary>
/// The program's clipboard as the context hands it to the exchangers: the system clipboard of the
/// Windows desktop, which the commands reach through System.Windows.Clipboard.
/// </summary>
internal sealed class WindowsClipboard : TELVIBEX.Core.Clipboard
{
}
