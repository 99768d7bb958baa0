/*
 * Turns Windows device-change window messages into BoardArrived and BoardRemoved events for the
 * board's interface GUID. Subscribe registers a notification filter for a window handle. The
 * window procedure must then pass each WM_DEVICECHANGE's wParam and lParam to
 * HandleWmDeviceChange, which reads the interface path and raises the matching event. Dispose
 * unregisters, and after that Subscribe can register again.
 */
using System;
using System.Runtime.InteropServices;
using static TELVIBEX.Laser.Protocol.Usb.TELVIBEXUsbInterop;

namespace TELVIBEX.Laser.Protocol.Usb;

public sealed class TELVIBEXDeviceMonitor : IDisposable {
    /// <summary>
    /// Nonzero only while a registration is live; it doubles as the subscribed flag and guards both
    /// Subscribe and Dispose.
    /// </summary>
    private IntPtr _notifyHandle = IntPtr.Zero;

    public const int WmDeviceChange = 0x0219;

    public event Action<string>? BoardArrived;

    public event Action<string>? BoardRemoved;

    public bool IsSubscribed => _notifyHandle != IntPtr.Zero;

    public bool Subscribe(IntPtr hwnd) {
        // A second call keeps the existing registration, even if it passes a different hwnd.
        if (_notifyHandle != IntPtr.Zero) {
            return true; // idempotent
        }
        if (hwnd == IntPtr.Zero) {
            return false;
        }

        DEV_BROADCAST_DEVICEINTERFACE_W filter = new DEV_BROADCAST_DEVICEINTERFACE_W {
            dbcc_size = (uint)Marshal.SizeOf<DEV_BROADCAST_DEVICEINTERFACE_W>(),
            dbcc_devicetype = DbtDevTypeDeviceinterface,
            dbcc_reserved = 0,
            dbcc_classguid = GuidTelviBexUsbInterface,
            dbcc_name = 0
        };

        // The filter is copied into unmanaged memory for the call and freed in the finally whether
        // or not registration succeeds.
        IntPtr filterPtr = Marshal.AllocHGlobal((int)filter.dbcc_size);
        try {
            Marshal.StructureToPtr(filter, filterPtr, fDeleteOld: false);
            _notifyHandle = RegisterDeviceNotificationW(
                hwnd,
                filterPtr,
                DevIceNotifyWindowHandle);

            if (_notifyHandle == IntPtr.Zero) {
                _ = Marshal.GetLastWin32Error();
                return false;
            }

            return true;
        } finally {
            Marshal.FreeHGlobal(filterPtr);
        }
    }

    public bool HandleWmDeviceChange(IntPtr wParam, IntPtr lParam) {
        if (lParam == IntPtr.Zero) {
            return false;
        }

        int wParamInt = (int)wParam;
        if (wParamInt != DbtDeviceArrival
            && wParamInt != DbtDeviceRemoveComplete) {
            return false;
        }

        DEV_BROADCAST_HDR hdr = Marshal.PtrToStructure<DEV_BROADCAST_HDR>(lParam);
        if (hdr.dbch_devicetype != DbtDevTypeDeviceinterface) {
            return false;
        }

        // Offset 28 skips the size, device type and reserved fields (4 bytes each) and the 16-byte
        // class GUID to reach the name.
        string path = Marshal.PtrToStringUni(IntPtr.Add(lParam, 28)) ?? string.Empty;

        // Exceptions from handlers are swallowed, and true is still returned once the message is
        // recognised.
        try {
            if (wParamInt == DbtDeviceArrival) {
                BoardArrived?.Invoke(path);
            } else {
                BoardRemoved?.Invoke(path);
            }
        } catch (Exception) {
            // Never throw into WndProc.
        }

        return true;
    }

    public void Dispose() {
        if (_notifyHandle != IntPtr.Zero) {
            UnregisterDeviceNotification(_notifyHandle);
            _notifyHandle = IntPtr.Zero;
        }
    }
}
