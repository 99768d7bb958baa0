/*
 * Drives a board through the CyUSB library. OpenAsync takes the first attached device that matches
 * a known vendor/product pair and binds endpoints 0x02 and 0x06 for output and 0x84 and 0x88 for
 * input; EP2 and EP4 are required and the others are optional. EP2 writes run either synchronously
 * or through a four-slot ring of overlapped transfers, where _head is the oldest in-flight slot,
 * _tail the next free one and _count the number outstanding, all guarded by _ep2Lock. EP6, EP8 and
 * control requests share _ctrlLock. Every method returns an already-completed task, so the caller
 * blocks for the whole USB transfer.
 */
namespace TELVIBEX.Laser.Protocol.Usb
{
    using System.Runtime.InteropServices;
    using CyUSB;

    internal sealed class CyApiTELVIBEXUsbTransport : IXD2DUsbTransport
    {
        /// <summary>
        /// State for one queued EP2 write. EnsureRingLocked allocates its buffers once and every
        /// later submission reuses them. InFlight marks a slot that AbortAllLocked must still
        /// finish.
        /// </summary>
        private sealed class CySlot
        {
            public byte[] Cmd = null!;
            public byte[] Ov = null!;
            public byte[] Data = null!;
            public IntPtr HEvent;
            public int Len;
            public bool InFlight;
        }

        public static bool Enabled = false;

        /// <summary>
        /// When false, SubmitEp2Async falls back to synchronous writes and DrainEp2 returns at
        /// once.
        /// </summary>
        public static bool QueuedEp2 = true;

        private const int Depth = 4;
        /// <summary>
        /// The size of each slot's Data buffer. SubmitEp2Async sends larger payloads through
        /// WriteEp2Async instead.
        /// </summary>
        private const int MaxPayload = 504;
        /// <summary>
        /// Reaping polls the oldest transfer in 100 ms slices until 5000 ms have passed, so at most
        /// 50 waits, with a cancellation check between slices.
        /// </summary>
        private const int ReapTimeoutMs = 5000;
        private const int ReapPollSliceMs = 100;
        private readonly object _ep2Lock = new object();
        private readonly object _ctrlLock = new object();
        private USBDeviceList? _list;
        private CyUSBDevice? _dev;
        private CyBulkEndPoint? _ep2, _ep6;
        private CyUSBEndPoint? _ep4, _ep8;

        private CySlot[] _ring = null!;
        private int _head;
        private int _tail;
        private int _count;
        private bool _ringInit;

        public bool IsOpen => _dev is not null && _ep2 is not null;

        public Task<bool> OpenAsync(string devicePath, CancellationToken ct = default)
        {
            try
            {
                try
                {
                    CyConst.SetClassGuid("{" + "ae18aa60-7f6a-11d4-97dd-00010229b959".ToUpperInvariant() + "}");
                }
                catch
                { }
                _list = new USBDeviceList((byte)1);
                // The first pair in KnownVendorVidPids order that is present wins, and later pairs
                // are not tried.
                foreach (var (vendor, product) in TELVIBEXUsbInterop.KnownVendorVidPids)
                {
                    if (_list[vendor, product] is CyUSBDevice dev)
                    {
                        _dev = dev;
                        break;
                    }
                }
                if (_dev is null)
                    return Task.FromResult(false);
                // EP6 and EP8 may stay null, in which case their methods throw or return 0. Only a
                // missing EP2 or EP4 makes the open fail.
                _ep2 = _dev.EndPointOf(0x02) as CyBulkEndPoint;
                _ep6 = _dev.EndPointOf(0x06) as CyBulkEndPoint;
                _ep4 = _dev.EndPointOf(0x84);
                _ep8 = _dev.EndPointOf(0x88);
                if (_ep2 is null || _ep4 is null)
                {
                    _dev = null;
                    return Task.FromResult(false);
                }

                // Abort and Reset clear pending state on both required pipes. Their failures are
                // swallowed, so the open still succeeds.
                try
                {
                    _ep2.Abort();
                    _ep2.Reset();
                }
                catch
                { }
                try
                {
                    _ep4.Abort();
                    _ep4.Reset();
                }
                catch
                { }
                // Blocks the calling thread for 150 ms after the resets and before reporting
                // success.
                Thread.Sleep(150);
                return Task.FromResult(true);
            }
            catch (Exception)
            {
                _dev = null;
                return Task.FromResult(false);
            }
        }

        public Task WriteEp2Async(byte[] data, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            // Queued writes are finished first, so this write reaches the pipe after everything
            // submitted earlier. DrainEp2 throws if they stall.
            DrainEp2();
            lock (_ep2Lock)
            {
                if (_ep2 is null)
                    throw new InvalidOperationException("Device not open.");
                // XferData takes the buffer by ref, so the copy keeps the caller's array out of
                // the call. A write shorter than data.Length counts as a failure.
                byte[] buf = (byte[])data.Clone();
                int len = buf.Length;
                _ep2.TimeOut = 5000;
                bool ok = _ep2.XferData(ref buf, ref len);
                if (!ok || len != data.Length)
                    throw new IOException($"CyApi EP2 write failed (ok={ok}, written={len}/{data.Length}, usbd=0x{_ep2.UsbdStatus:X8}).");
            }
            return Task.CompletedTask;
        }

        public Task SubmitEp2Async(byte[] data, CancellationToken ct = default)
        {
            // Disabled queueing and null, empty or over-504-byte payloads take the synchronous
            // path. That path drains the ring first, so ordering still holds.
            if (!QueuedEp2 || data is null || data.Length == 0 || data.Length > MaxPayload)
                return WriteEp2Async(data!, ct);
            ct.ThrowIfCancellationRequested();
            lock (_ep2Lock)
            {
                if (_ep2 is null)
                    throw new InvalidOperationException("Device not open.");
                EnsureRingLocked();
                // With all four slots busy, the oldest is reaped before its slot is reused. A
                // false result, whether from a timeout or from a failed or short transfer, aborts
                // every outstanding write and throws.
                while (_count >= Depth)
                {
                    if (!ReapOldestLocked(ReapTimeoutMs, ct))
                    {
                        AbortAllLocked();
                        throw new TimeoutException("CyApi EP2 queued submission stalled while reclaiming an in-flight write.");
                    }
                }
                var s = _ring[_tail];
                // Each submission starts from a zeroed overlapped block holding only this slot's
                // event handle, so WaitForXfer on HEvent tracks this transfer.
                Array.Clear(s.Ov, 0, s.Ov.Length);
                WriteHEvent(s.Ov, s.HEvent);
                Array.Copy(data, 0, s.Data, 0, data.Length);
                s.Len = data.Length;
                // If BeginDataXfer refuses, InFlight, _tail and _count stay unchanged, so the same
                // slot is used again on the next submission.
                if (!_ep2.BeginDataXfer(ref s.Cmd, ref s.Data, ref s.Len, ref s.Ov))
                    throw new IOException($"CyApi EP2 submission was not accepted (usbd=0x{_ep2.UsbdStatus:X8}).");
                s.InFlight = true;
                // Wraps around the ring: with Depth 4, a _tail of 3 advances to 0.
                _tail = (_tail + 1) % Depth;
                _count++;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Blocks until every queued EP2 write has been reaped, oldest first. Before the first
        /// queued submission has built the ring, there is nothing to wait for.
        /// </summary>
        public void DrainEp2()
        {
            if (!QueuedEp2)
                return;
            lock (_ep2Lock)
            {
                if (!_ringInit)
                    return;
                while (_count > 0)
                {
                    // Passes no cancellation token, so a drain ends only when the transfers
                    // complete or when one of them exceeds the 5000 ms limit.
                    if (!ReapOldestLocked(ReapTimeoutMs, CancellationToken.None))
                    {
                        AbortAllLocked();
                        throw new TimeoutException("CyApi EP2 drain timed out; queued delivery is indeterminate.");
                    }
                }
            }
        }

        /// <summary>
        /// Waits on the transfer at _head and frees its slot. Returns true for an empty ring or a
        /// transfer that sent every byte. A timeout returns false and leaves the slot in flight.
        /// Cancellation aborts every transfer and throws OperationCanceledException.
        /// </summary>
        private bool ReapOldestLocked(int timeoutMs, CancellationToken ct)
        {
            if (_count == 0)
                return true;
            var s = _ring[_head];
            int elapsed = 0;
            while (!_ep2!.WaitForXfer(s.HEvent, (uint)ReapPollSliceMs))
            {
                if (ct.IsCancellationRequested)
                {
                    AbortAllLocked();
                    throw new OperationCanceledException(ct);
                }
                elapsed += ReapPollSliceMs;
                if (elapsed >= timeoutMs)
                    return false;
            }

            // The slot is reclaimed whatever the transfer's outcome; a failed or short transfer
            // then returns false.
            int sent = s.Len;
            bool finished;
            try
            {
                // FinishDataXfer receives Len by ref, so sent keeps the submitted length for the
                // comparison below. For example, 504 bytes submitted and 200 reported makes the
                // result false.
                finished = _ep2!.FinishDataXfer(ref s.Cmd, ref s.Data, ref s.Len, ref s.Ov);
            }
            catch
            { finished = false; }
            s.InFlight = false;
            _head = (_head + 1) % Depth;
            _count--;
            return finished && s.Len == sent;
        }

        /// <summary>
        /// Aborts EP2 and then, for each in-flight slot, waits up to 50 ms on its event and calls
        /// FinishDataXfer to release the transfer, ignoring errors. Afterwards the ring is empty
        /// with every index at 0, and how much of each write reached the device is unknown.
        /// </summary>
        private void AbortAllLocked()
        {
            if (!_ringInit)
                return;
            try
            {
                _ep2!.Abort();
            }
            catch
            { }
            for (int i = 0; i < Depth; i++)
            {
                if (!_ring[i].InFlight)
                    continue;
                try
                {
                    PInvoke.WaitForSingleObject(_ring[i].HEvent, 50);
                }
                catch
                { }
                try
                {
                    _ep2!.FinishDataXfer(ref _ring[i].Cmd, ref _ring[i].Data, ref _ring[i].Len, ref _ring[i].Ov);
                }
                catch
                { }
                _ring[i].InFlight = false;
            }
            _head = _tail = _count = 0;
        }

        /// <summary>
        /// Builds the ring on the first queued submission, while _ep2Lock is held. Each overlapped
        /// buffer takes the size the endpoint reports.
        /// </summary>
        private void EnsureRingLocked()
        {
            if (_ringInit)
                return;
            int overlapSize = _ep2!.OverlapSignalAllocSize;
            _ring = new CySlot[Depth];
            for (int i = 0; i < Depth; i++)
            {
                _ring[i] = new CySlot
                {
                    Cmd = new byte[38],
                    Ov = new byte[overlapSize],
                    Data = new byte[MaxPayload],
                    HEvent = PInvoke.CreateEvent(0, 0, 0, 0),
                };
            }
            _ringInit = true;
        }

        /// <summary>
        /// Byte offset of the hEvent field in OVERLAPPED as marshaled in this process, computed
        /// once.
        /// </summary>
        internal static readonly int HEventOffset = Marshal.OffsetOf<OVERLAPPED>("hEvent").ToInt32();

        /// <summary>
        /// Stores the handle at HEventOffset, low byte first, using pointer-size bytes. For
        /// example, handle 0x1A4 on 64-bit writes A4 01 00 00 00 00 00 00. Throws if the buffer
        /// cannot hold those bytes.
        /// </summary>
        internal static void WriteHEvent(byte[] ov, IntPtr hEvent)
        {
            if (ov is null)
                throw new ArgumentNullException(nameof(ov));
            if (ov.Length < HEventOffset + IntPtr.Size)
                throw new ArgumentException("OVERLAPPED buffer is too small for hEvent.", nameof(ov));
            if (IntPtr.Size == 8)
            {
                long handle = hEvent.ToInt64();
                for (int i = 0; i < 8; i++)
                    ov[HEventOffset + i] = (byte)((ulong)handle >> (8 * i));
            }
            else
            {
                int handle = hEvent.ToInt32();
                for (int i = 0; i < 4; i++)
                    ov[HEventOffset + i] = (byte)((uint)handle >> (8 * i));
            }
        }

        /// <summary>
        /// Synchronous EP6 write with a 2 s timeout, held under _ctrlLock. A short write fails just
        /// as it does on EP2.
        /// </summary>
        public Task WriteEp6Async(byte[] data, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            lock (_ctrlLock)
            {
                if (_ep6 is null)
                    throw new InvalidOperationException("EP6 not open.");
                byte[] buf = (byte[])data.Clone();
                int len = buf.Length;
                _ep6.TimeOut = 2000;
                bool ok = _ep6.XferData(ref buf, ref len);
                if (!ok || len != data.Length)
                    throw new IOException($"CyApi EP6 write failed (ok={ok}, written={len}/{data.Length}, usbd=0x{_ep6.UsbdStatus:X8}).");
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Polls EP4 once with a 200 ms timeout into a temporary buffer. A timeout, a failure or an
        /// empty transfer returns 0 instead of throwing, so callers treat 0 as "no data".
        /// </summary>
        public Task<int> ReadEp4Async(byte[] buffer, int offset, int count, CancellationToken ct = default)
        {
            if (_ep4 is null)
                return Task.FromResult(0);
            var buf = new byte[count];
            int len = count;
            _ep4.TimeOut = 200;
            if (!_ep4.XferData(ref buf, ref len) || len <= 0)
                return Task.FromResult(0);
            int n = Math.Min(len, count);
            Array.Copy(buf, 0, buffer, offset, n);
            return Task.FromResult(n);
        }

        /// <summary>
        /// Like ReadEp4Async but with a 1 s timeout and held under _ctrlLock.
        /// </summary>
        public Task<int> ReadEp8Async(byte[] buffer, int offset, int count, CancellationToken ct = default)
        {
            if (_ep8 is null)
                return Task.FromResult(0);
            lock (_ctrlLock)
            {
                var buf = new byte[count];
                int len = count;
                _ep8.TimeOut = 1000;
                if (!_ep8.XferData(ref buf, ref len) || len <= 0)
                    return Task.FromResult(0);
                int n = Math.Min(len, count);
                Array.Copy(buf, 0, buffer, offset, n);
                return Task.FromResult(n);
            }
        }

        /// <summary>
        /// Holding _ctrlLock across both calls keeps another EP6/EP8 user from getting between the
        /// request and its reply. The inner calls take the same lock again, which is allowed for
        /// the thread that already holds it.
        /// </summary>
        public Task<int> WriteEp6ReadEp8Async(byte[] writeData, byte[] readBuffer, int readOffset, int readCount, CancellationToken ct = default)
        {
            lock (_ctrlLock)
            {
                WriteEp6Async(writeData, ct).GetAwaiter().GetResult();
                return ReadEp8Async(readBuffer, readOffset, readCount, ct);
            }
        }

        /// <summary>
        /// Sends a vendor device-to-host control request with value and index 0 and reads 2 bytes,
        /// low byte first, so 0x34, 0x12 gives 0x1234. Any exception or a reply shorter than 2
        /// bytes returns false with value 0.
        /// </summary>
        public bool TryVendorReadUInt16(byte bRequest, out ushort value)
        {
            value = 0;
            if (_dev is null)
                return false;
            try
            {
                lock (_ctrlLock)
                {
                    var ctl = _dev.ControlEndPt;
                    if (ctl is null)
                        return false;
                    ctl.Target = CyConst.TGT_DEVICE;
                    ctl.ReqType = CyConst.REQ_VENDOR;
                    ctl.Direction = CyConst.DIR_TO_HOST;
                    ctl.ReqCode = bRequest;
                    ctl.Value = 0;
                    ctl.Index = 0;
                    ctl.TimeOut = 200;
                    var buf = new byte[2];
                    int len = 2;
                    if (!ctl.XferData(ref buf, ref len) || len < 2)
                        return false;
                    value = (ushort)(buf[0] | (buf[1] << 8));
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Abort is issued before taking _ep2Lock, so it does not wait for a thread that holds the
        /// lock. The ring is then dropped and the pipe reset while the lock is held.
        /// </summary>
        public void ResetEp2OutPipe()
        {
            try
            {
                _ep2?.Abort();
            }
            catch (Exception)
            { }
            lock (_ep2Lock)
            {
                if (_ringInit)
                    AbortAllLocked();
                try
                {
                    _ep2?.Reset();
                }
                catch (Exception)
                { }
            }
        }

        public void ResetEp4InPipe()
        {
            try
            {
                _ep4?.Abort();
                _ep4?.Reset();
            }
            catch (Exception)
            { }
        }

        public bool ColdReArm() => false;

        public event Action<byte[]>? Ep4FrameReceived
        {
            add { }
            remove { }
        }

        public void StartEp4Listener()
        {
        }

        public void StopEp4Listener()
        {
        }

        /// <summary>
        /// Releases queued transfers, closes each slot's event handle, disposes the device list and
        /// clears every endpoint. IsOpen is false afterwards, and EP2 calls throw "Device not
        /// open."
        /// </summary>
        public void Dispose()
        {
            lock (_ep2Lock)
            {
                try
                {
                    if (_ringInit)
                        AbortAllLocked();
                }
                catch
                { }
                if (_ring is not null)
                {
                    foreach (var s in _ring)
                    {
                        if (s is not null && s.HEvent != IntPtr.Zero)
                        {
                            try
                            {
                                PInvoke.CloseHandle(s.HEvent);
                            }
                            catch
                            { }
                        }
                    }
                }
                _ring = null!;
                _ringInit = false;
            }
            try
            {
                _list?.Dispose();
            }
            catch
            { }
            _dev = null;
            _ep2 = _ep6 = null;
            _ep4 = _ep8 = null;
        }
    }
}
