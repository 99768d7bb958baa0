/*
 * Runs the optional double-buffered EP4 reader. Two native slots, each with its own buffer,
 * OVERLAPPED block and manual-reset event, are kept posted as overlapped reads and reaped in turn
 * starting from _ep4Head. Each completed read has its 38-byte header skipped, and its payload is
 * split into 12-byte frames raised through Ep4FrameReceived. PostEp4Read rewrites the header and
 * re-arms a slot. FreeEp4Ring, run from the loop's finally, cancels any read still pending before
 * freeing the slot memory.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace TELVIBEX.Laser.Protocol.Usb;

using static TELVIBEXUsbInterop;

internal sealed partial class TELVIBEXSysTransport
{
    /// <summary>
    /// Default off: the EP4 listener uses single-slot reads. When set before the listener
    /// starts, the double-buffered overlapped EP4 listener is used instead.
    /// </summary>
    public static bool DoubleBufferedEp4 = false;

    /// <summary>
    /// Default off: EP2 submissions go through the synchronous writer. When set,
    /// SubmitEp2Async queues writes through the overlapped ring.
    /// </summary>
    public static bool OverlappedEp2Enabled = false;

    private const int Ep4ReadDepth = 2;
    private const int Ep4ReadBufBytes = 550; // 38B header + 512B payload
    /// <summary>
    /// Allocated for each listener run and set back to null by FreeEp4Ring. Slots are reaped in
    /// ring order, so frames come out in the order the reads were posted.
    /// </summary>
    private OvlSlot[]? _ep4Ring;
    private int _ep4Head;

    private void Ep4ListenerLoopDoubleBuffered(CancellationToken ct)
    {
        _ep4Ring = new OvlSlot[Ep4ReadDepth];
        for (int i = 0; i < Ep4ReadDepth; i++)
        {
            _ep4Ring[i] = new OvlSlot
            {
                Buf = Marshal.AllocHGlobal(Ep4ReadBufBytes),
                OvlPtr = Marshal.AllocHGlobal(Marshal.SizeOf<OVERLAPPED>()),
                HEvent = CreateEventA(IntPtr.Zero, true, false, null)
            };
        }
        _ep4Head = 0;
        try
        {
            // Both slots are posted before the first wait, so one read stays queued while the
            // other is being reaped.
            for (int i = 0; i < Ep4ReadDepth; i++) PostEp4Read(_ep4Ring[i]);
            while (!ct.IsCancellationRequested)
            {
                var s = _ep4Ring[_ep4Head];
                // A slot whose post failed, because the device is closed or the IOCTL was refused,
                // is retried after 10 ms without advancing the head.
                if (!s.InFlight) { if (!PostEp4Read(s)) Thread.Sleep(10); continue; }
                // Waits in 100 ms slices so cancellation is noticed promptly; a timeout leaves the
                // head where it is.
                uint wr = WaitForSingleObject(s.HEvent, 100);
                if (wr != 258 /* WAIT_TIMEOUT */)
                {
                    bool ok; uint actual = 0;
                    try { ok = GetOverlappedResult(_handle, s.OvlPtr, out actual, false); }
                    catch
                    {
                        ok = false;
                    }
                    s.InFlight = false;
                    if (ok)
                    {
                        int payload = Math.Max(0, (int)actual - 38);
                        // Example: actual 550 gives payload 512, which yields 42 frames of 12
                        // bytes; the remaining 8 bytes are not raised.
                        for (int j = 0; payload - j >= 12; j += 12)
                        {
                            var frame = new byte[12];
                            Marshal.Copy(s.Buf + 38 + j, frame, 0, 12);
                            Ep4FrameReceived?.Invoke(frame);
                        }
                    }
                    else if (Marshal.GetLastWin32Error() == 170 /* ERROR_BUSY */) Thread.Sleep(5);
                    // The slot is re-posted whether or not the read succeeded, then the head moves
                    // on to the other slot.
                    PostEp4Read(s);
                    _ep4Head = (_ep4Head + 1) % Ep4ReadDepth;
                }
            }
        }
        finally { FreeEp4Ring(); }
    }

    private bool PostEp4Read(OvlSlot s)
    {
        if (!IsOpen)
        {
            s.InFlight = false;
            return false;
        }
        // Byte 13 holds the endpoint (132, the same value the single-slot loop reads with), offset
        // 30 holds the 38-byte header length and offset 34 holds the 512-byte payload capacity.
        Marshal.WriteByte(s.Buf, 13, 132);
        Marshal.WriteInt32(s.Buf, 30, 38);
        Marshal.WriteInt32(s.Buf, 34, 512);
        ResetEvent(s.HEvent);
        Marshal.StructureToPtr(new OVERLAPPED { hEvent = s.HEvent }, s.OvlPtr, false);
        bool ok;
        lock (_ioLock)
        {
            ok = DeviceIoControl(_handle, 0x220024u,
                s.Buf, 38 + 512, s.Buf, 38 + 512, out _, s.OvlPtr);
        }
        if (!ok && Marshal.GetLastWin32Error() != 997 /* ERROR_IO_PENDING */)
        {
            s.InFlight = false;
            return false;
        }
        s.InFlight = true;
        return true;
    }

    private void FreeEp4Ring()
    {
        if (_ep4Ring == null) return;
        foreach (var s in _ep4Ring)
        {
            if (s == null) continue;
            if (s.InFlight)
            {
                // A pending read is cancelled and waited out before its buffer and OVERLAPPED are
                // freed, because the driver may still write into them.
                try { CancelIoEx(_handle, s.OvlPtr); GetOverlappedResult(_handle, s.OvlPtr, out _, true); }
                catch { }
                s.InFlight = false;
            }
            if (s.Buf != IntPtr.Zero) Marshal.FreeHGlobal(s.Buf);
            if (s.OvlPtr != IntPtr.Zero) Marshal.FreeHGlobal(s.OvlPtr);
            if (s.HEvent != IntPtr.Zero) CloseHandle(s.HEvent);
        }
        _ep4Ring = null;
    }
}
