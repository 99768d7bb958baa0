// Stand-in for the board vendor's CyUSB driver library (not served by any registry): the event
// calls it forwards to the system, served here by managed wait handles so they work on any host.
using System.Runtime.InteropServices;

namespace CyUSB
{
    public static class PInvoke
    {
        private const uint WAIT_OBJECT_0 = 0;
        private const uint WAIT_TIMEOUT = 0x102;
        private const uint WAIT_FAILED = 0xFFFFFFFF;

        public static IntPtr CreateEvent(uint lpEventAttributes, uint bManualReset, uint bInitialState, uint lpName)
        {
            var handle = new EventWaitHandle(bInitialState != 0, bManualReset != 0 ? EventResetMode.ManualReset : EventResetMode.AutoReset);
            return GCHandle.ToIntPtr(GCHandle.Alloc(handle));
        }

        public static uint WaitForSingleObject(IntPtr hHandle, uint milliseconds)
        {
            if (hHandle == IntPtr.Zero || GCHandle.FromIntPtr(hHandle).Target is not EventWaitHandle handle)
                return WAIT_FAILED;
            int timeout = milliseconds == uint.MaxValue ? Timeout.Infinite : (int)Math.Min(milliseconds, int.MaxValue);
            return handle.WaitOne(timeout) ? WAIT_OBJECT_0 : WAIT_TIMEOUT;
        }

        public static bool CloseHandle(IntPtr hObject)
        {
            if (hObject == IntPtr.Zero)
                return false;
            GCHandle gc = GCHandle.FromIntPtr(hObject);
            (gc.Target as IDisposable)?.Dispose();
            gc.Free();
            return true;
        }
    }

    /// <summary>The system's OVERLAPPED block, in its native field order.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct OVERLAPPED
    {
        public IntPtr Internal;
        public IntPtr InternalHigh;
        public int Offset;
        public int OffsetHigh;
        public IntPtr hEvent;
    }
}
