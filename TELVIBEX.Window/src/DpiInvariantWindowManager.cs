using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Window;

/// <summary>
/// Makes the process aware of each monitor's DPI (per-monitor v2) before the first window is
/// created, so a window keeps its size in device-independent units when it moves between monitors
/// of different scaling. Runs once; where the call is not available the system default stays.
/// </summary>
internal static class DpiInvariantWindowManager
{
    // DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2
    private static readonly nint PerMonitorAwareV2 = -4;
    private static bool _initialized;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetProcessDpiAwarenessContext(nint value);

    internal static void Initialize()
    {
        if (_initialized)
            return;
        _initialized = true;
        // Windows 10 1703 introduced per-monitor v2.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 15063))
            return;
        try
        {
            // Fails (false) when the awareness was already set, e.g. by a manifest; that setting
            // then stands.
            SetProcessDpiAwarenessContext(PerMonitorAwareV2);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
        }
    }
}
