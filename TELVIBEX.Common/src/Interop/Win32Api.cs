using System.Runtime.InteropServices;
using System.Text;

namespace TELVIBEX.Common.Interop;

/// <summary>
/// The user32/shell32 entries the main window uses for file drops, message filtering and hosted
/// native windows.
/// </summary>
public static class Win32Api
{
    public const int WM_ENABLE = 0x000A;
    public const int WM_COPYDATA = 0x004A;
    public const int WM_DEVICECHANGE = 0x0219;
    public const int WM_DROPFILES = 0x0233;

    /// <summary>ChangeWindowMessageFilterEx action: let the message through.</summary>
    public const int MSGFLT_ALLOW = 1;

    public enum ShowWindowCommand
    {
        SW_HIDE = 0,
        SW_SHOWNOACTIVATE = 4,
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("shell32.dll")]
    public static extern void DragAcceptFiles(IntPtr hWnd, [MarshalAs(UnmanagedType.Bool)] bool fAccept);

    /// <summary>
    /// With index 0xFFFFFFFF the number of dropped files; otherwise the length of that file's
    /// name (without the terminator), copied into the buffer when one is given.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "DragQueryFileW")]
    public static extern uint DragQueryFile(IntPtr hDrop, uint iFile, StringBuilder? lpszFile, uint cch);

    [DllImport("shell32.dll")]
    public static extern void DragFinish(IntPtr hDrop);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool ChangeWindowMessageFilterEx(IntPtr hWnd, uint message, uint action, IntPtr pChangeFilterStruct);
}
