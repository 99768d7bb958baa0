using System.Runtime.InteropServices;

namespace TELVIBEX.Laser.Protocol.Usb;

/// <summary>
/// Win32 entry points, structures and constants shared by the TELVIBEX device enumerator,
/// hotplug monitor and the raw driver transport (kernel32, setupapi, cfgmgr32, user32).
/// </summary>
internal static class TELVIBEXUsbInterop
{
    /// <summary>
    /// Interface GUID the board's CyUSB driver registers; the CyUSB transport binds the same one.
    /// </summary>
    internal static readonly Guid GuidTelviBexUsbInterface = new("ae18aa60-7f6a-11d4-97dd-00010229b959");
    /// <summary>GUID_DEVINTERFACE_USB_DEVICE: every USB device, whatever its driver.</summary>
    internal static readonly Guid GuidDevInterfaceUsbDevice = new("a5dcbf10-6530-11d2-901f-00c04fb951ed");
    /// <summary>GUID_DEVCLASS_USB: the USB setup class, also listing devices whose driver failed.</summary>
    internal static readonly Guid GuidDevClassUsb = new("36fc9e60-c465-11cf-8056-444553540000");

    /// <summary>
    /// VID/PID catalog of the boards this driver layer serves, in preference order. The first
    /// commit does not carry the catalog's entries, so nothing matches until they are filled in.
    /// </summary>
    internal static readonly (ushort Vid, ushort Pid)[] KnownVendorVidPids = [];

    internal const uint DigcfPresent = 0x00000002;
    internal const uint DigcfDeviceInterface = 0x00000010;
    internal const uint SpdrpHardwareId = 0x00000001;
    internal const uint DnHasProblem = 0x00000400;
    internal const int DbtDeviceArrival = 0x8000;
    internal const int DbtDeviceRemoveComplete = 0x8004;
    internal const uint DbtDevTypeDeviceinterface = 0x00000005;
    internal const uint DevIceNotifyWindowHandle = 0x00000000;

    /// <summary>
    /// Paths of the CyUSB driver interface are served through its .sys driver; any other path
    /// (the generic USB device interface) goes through plain bulk I/O.
    /// </summary>
    internal static bool IsSysDriverPath(string? devicePath) =>
        devicePath is not null &&
        devicePath.Contains(GuidTelviBexUsbInterface.ToString("B"), StringComparison.OrdinalIgnoreCase);

    [StructLayout(LayoutKind.Sequential)]
    internal struct OVERLAPPED
    {
        public IntPtr Internal;
        public IntPtr InternalHigh;
        public uint Offset;
        public uint OffsetHigh;
        public IntPtr hEvent;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct SP_DEVINFO_DATA
    {
        public uint cbSize;
        public Guid ClassGuid;
        public uint DevInst;
        public IntPtr Reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct SP_DEVICE_INTERFACE_DATA
    {
        public uint cbSize;
        public Guid InterfaceClassGuid;
        public uint Flags;
        public IntPtr Reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct DEV_BROADCAST_HDR
    {
        public uint dbch_size;
        public uint dbch_devicetype;
        public uint dbch_reserved;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct DEV_BROADCAST_DEVICEINTERFACE_W
    {
        public uint dbcc_size;
        public uint dbcc_devicetype;
        public uint dbcc_reserved;
        public Guid dbcc_classguid;
        /// <summary>First UTF-16 unit of the variable-length name.</summary>
        public ushort dbcc_name;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    internal static extern IntPtr CreateFileA(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
        IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool DeviceIoControl(IntPtr hDevice, uint dwIoControlCode, IntPtr lpInBuffer, uint nInBufferSize,
        IntPtr lpOutBuffer, uint nOutBufferSize, out uint lpBytesReturned, IntPtr lpOverlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetOverlappedResult(IntPtr hFile, IntPtr lpOverlapped, out uint lpNumberOfBytesTransferred,
        [MarshalAs(UnmanagedType.Bool)] bool bWait);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool CancelIoEx(IntPtr hFile, IntPtr lpOverlapped);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    internal static extern IntPtr CreateEventA(IntPtr lpEventAttributes, [MarshalAs(UnmanagedType.Bool)] bool bManualReset,
        [MarshalAs(UnmanagedType.Bool)] bool bInitialState, string? lpName);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool SetEvent(IntPtr hEvent);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool ResetEvent(IntPtr hEvent);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern uint WaitForMultipleObjects(uint nCount, IntPtr[] lpHandles,
        [MarshalAs(UnmanagedType.Bool)] bool bWaitAll, uint dwMilliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool CloseHandle(IntPtr hObject);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern IntPtr SetupDiGetClassDevsW(ref Guid classGuid, string? enumerator, IntPtr hwndParent, uint flags);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    internal static extern IntPtr SetupDiGetClassDevsA(ref Guid classGuid, string? enumerator, IntPtr hwndParent, uint flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool SetupDiEnumDeviceInfo(IntPtr deviceInfoSet, uint memberIndex, ref SP_DEVINFO_DATA deviceInfoData);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool SetupDiGetDeviceRegistryPropertyW(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData,
        uint property, out uint propertyRegDataType, byte[]? propertyBuffer, uint propertyBufferSize, out uint requiredSize);

    [DllImport("setupapi.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool SetupDiEnumDeviceInterfaces(IntPtr deviceInfoSet, IntPtr deviceInfoData, ref Guid interfaceClassGuid,
        uint memberIndex, ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool SetupDiGetDeviceInterfaceDetailA(IntPtr deviceInfoSet, ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData,
        IntPtr deviceInterfaceDetailData, uint deviceInterfaceDetailDataSize, out uint requiredSize, IntPtr deviceInfoData);

    [DllImport("setupapi.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

    [DllImport("cfgmgr32.dll")]
    internal static extern int CM_Get_DevNode_Status(out uint status, out uint problemNumber, uint devInst, uint flags);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern IntPtr RegisterDeviceNotificationW(IntPtr hRecipient, IntPtr notificationFilter, uint flags);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool UnregisterDeviceNotification(IntPtr handle);
}

/// <summary>
/// Opens a board on the raw driver and wakes it: the same prime and pipe-reset control requests
/// the direct open sends, but each one must succeed.
/// </summary>
internal static class TELVIBEXColdWaker
{
    private const uint ControlIoctl = 0x220038u;
    private static readonly byte[] Prime = [0x02, 0x00, 0x5A, 0x00, 0x00];
    private static readonly byte[] ResetPipe = [0x84, 0x00, 0x02, 0x00, 0x00];

    /// <summary>Returns 0 with an open handle, or the Win32 error of the step that failed.</summary>
    internal static int WakeFull(string devicePath, out IntPtr handle)
    {
        handle = IntPtr.Zero;
        // GENERIC_READ|GENERIC_WRITE, FILE_SHARE_READ|FILE_SHARE_WRITE, OPEN_EXISTING, FILE_FLAG_OVERLAPPED
        var h = TELVIBEXUsbInterop.CreateFileA(devicePath, 0xC0000000u, 3u, IntPtr.Zero, 3u, 0x40000000u, IntPtr.Zero);
        if (h == IntPtr.Zero || h == new IntPtr(-1)) return Math.Max(1, Marshal.GetLastWin32Error());
        foreach (var request in new[] { Prime, ResetPipe })
        {
            int error = Control(h, request);
            if (error != 0)
            {
                TELVIBEXUsbInterop.CloseHandle(h);
                return error;
            }
        }
        Thread.Sleep(150);
        handle = h;
        return 0;
    }

    /// <summary>Sends the prime request again on an open handle.</summary>
    internal static bool ColdReArm(IntPtr handle) => handle != IntPtr.Zero && Control(handle, Prime) == 0;

    private static int Control(IntPtr handle, byte[] request)
    {
        var buffer = Marshal.AllocHGlobal(request.Length);
        var overlapped = Marshal.AllocHGlobal(Marshal.SizeOf<TELVIBEXUsbInterop.OVERLAPPED>());
        var evt = TELVIBEXUsbInterop.CreateEventA(IntPtr.Zero, true, false, null);
        try
        {
            Marshal.Copy(request, 0, buffer, request.Length);
            Marshal.StructureToPtr(new TELVIBEXUsbInterop.OVERLAPPED { hEvent = evt }, overlapped, false);
            // The handle is overlapped, so a pending request is waited for before its result counts.
            if (!TELVIBEXUsbInterop.DeviceIoControl(handle, ControlIoctl, buffer, (uint)request.Length,
                    buffer, (uint)request.Length, out _, overlapped))
            {
                int error = Marshal.GetLastWin32Error();
                if (error != 997 /* ERROR_IO_PENDING */) return error;
                if (!TELVIBEXUsbInterop.GetOverlappedResult(handle, overlapped, out _, true))
                    return Math.Max(1, Marshal.GetLastWin32Error());
            }
            return 0;
        }
        finally
        {
            if (evt != IntPtr.Zero) TELVIBEXUsbInterop.CloseHandle(evt);
            Marshal.FreeHGlobal(overlapped);
            Marshal.FreeHGlobal(buffer);
        }
    }
}
