using System.Runtime.InteropServices;

namespace TELVIBEX.Common;

/// <summary>
/// Checks that the displays an operation requires are attached and active while it runs.
/// Displays are named by their Windows device names, e.g. "\\.\DISPLAY1".
/// </summary>
public static class WindowsDisplayAvailability
{
    private const uint DISPLAY_DEVICE_ACTIVE = 0x00000001;

    /// <summary>
    /// Captures the active displays and reports whether every required one is among them
    /// (names compared case-insensitively). When the displays cannot be enumerated nothing is
    /// active and the check fails unless nothing is required.
    /// </summary>
    public static bool TryCapture(IEnumerable<string> requiredDisplays, out IReadOnlyList<string> activeDisplays)
    {
        activeDisplays = CaptureActiveDisplays();
        var active = new HashSet<string>(activeDisplays, StringComparer.OrdinalIgnoreCase);
        foreach (string required in requiredDisplays ?? Array.Empty<string>())
        {
            if (!active.Contains(required))
                return false;
        }
        return true;
    }

    private static List<string> CaptureActiveDisplays()
    {
        var result = new List<string>();
        try
        {
            var device = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
            for (uint index = 0; EnumDisplayDevices(null, index, ref device, 0); index++)
            {
                if ((device.StateFlags & DISPLAY_DEVICE_ACTIVE) != 0)
                    result.Add(device.DeviceName);
                device.cb = Marshal.SizeOf<DISPLAY_DEVICE>();
            }
        }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
        return result;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAY_DEVICE
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public uint StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "EnumDisplayDevicesW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool EnumDisplayDevices(string? lpDevice, uint iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, uint dwFlags);
}
