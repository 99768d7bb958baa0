/*
 * Wraps one device opened through WinUSB as a transport. OpenAsync opens the file handle,
 * initialises the WinUSB interface handle on it, sets per-pipe timeouts and resets EP2 and EP4.
 * Every later call needs that interface handle, so once Close clears it, calls fail, return false
 * or read 0. Writes, reads and control transfers are synchronous calls under one of three locks,
 * and the returned tasks are already complete. An optional background thread polls EP4 with a
 * short timeout and slices each read into 12-byte frames for Ep4FrameReceived. Dispose stops that
 * thread before releasing both handles.
 */
namespace TELVIBEX.Laser.Protocol.Usb
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Transport for boards found on the generic USB device interface (not the CyUSB .sys driver):
    /// plain bulk pipes through WinUSB. EP2 and EP6 are bulk OUT, EP4 and EP8 bulk IN. EP4 carries
    /// 12-byte event frames, raised through Ep4FrameReceived while the listener runs.
    /// </summary>
    internal sealed class RealTELVIBEXUsbTransport : IXD2DUsbTransport
    {
        /// <summary>
        /// Pipe IDs are USB endpoint addresses: the 0x80 bit marks IN, so 0x84 is endpoint 4 IN and
        /// 0x02 is endpoint 2 OUT.
        /// </summary>
        private const byte Ep2Out = 0x02;
        private const byte Ep6Out = 0x06;
        private const byte Ep4In = 0x84;
        private const byte Ep8In = 0x88;
        /// <summary>
        /// Per-pipe transfer timeouts applied in OpenAsync; the listener swaps EP4 to its own value
        /// while it runs and restores ReadTimeoutMs when it exits.
        /// </summary>
        private const uint WriteTimeoutMs = 5000;
        private const uint ReadTimeoutMs = 1000;
        /// <summary>The listener's reads time out often so a stop request is seen quickly.</summary>
        private const uint ListenerTimeoutMs = 100;
        /// <summary>
        /// Size of one listener read: up to 42 whole frames (504 bytes) fit, so the last 8 bytes
        /// can only ever form a dropped remainder.
        /// </summary>
        private const int Ep4ReadBytes = 512;

        /// <summary>
        /// Serialises EP2 writes and the EP2 pipe reset.
        /// </summary>
        private readonly object _ep2Lock = new();
        /// <summary>
        /// Guards EP6, EP8 and control transfers; Monitor locks are reentrant, so
        /// WriteEp6ReadEp8Async can hold it while the calls inside take it again.
        /// </summary>
        private readonly object _ctrlLock = new();
        /// <summary>
        /// Keeps ReadEp4Async, the listener and the EP4 reset from using EP4 at the same time.
        /// </summary>
        private readonly object _ep4Lock = new();
        /// <summary>
        /// File handle from CreateFileA; _winUsb is the interface handle built on it. Both are
        /// IntPtr.Zero while closed.
        /// </summary>
        private IntPtr _device;
        private IntPtr _winUsb;
        /// <summary>
        /// Set together with _listener by StartEp4Listener and taken back atomically by
        /// StopEp4Listener.
        /// </summary>
        private CancellationTokenSource? _listenerStop;
        private Thread? _listener;

        public bool IsOpen => _winUsb != IntPtr.Zero;

        public event Action<byte[]>? Ep4FrameReceived;

        public Task<bool> OpenAsync(string devicePath, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // GENERIC_READ|GENERIC_WRITE, FILE_SHARE_READ|FILE_SHARE_WRITE, OPEN_EXISTING,
                // FILE_FLAG_OVERLAPPED, which WinUSB requires even for synchronous transfers.
                var device = TELVIBEXUsbInterop.CreateFileA(devicePath, 0xC0000000u, 3u, IntPtr.Zero, 3u, 0x40000000u, IntPtr.Zero);
                // CreateFileA signals failure with INVALID_HANDLE_VALUE (-1); zero is rejected as
                // well.
                if (device == IntPtr.Zero || device == new IntPtr(-1))
                    return Task.FromResult(false);
                if (!WinUsb.WinUsb_Initialize(device, out var winUsb))
                {
                    TELVIBEXUsbInterop.CloseHandle(device);
                    return Task.FromResult(false);
                }
                // The handles are stored before SetTimeout and ResetPipe run, because both act on
                // _winUsb and ResetPipe checks IsOpen.
                _device = device;
                _winUsb = winUsb;
                SetTimeout(Ep2Out, WriteTimeoutMs);
                SetTimeout(Ep6Out, WriteTimeoutMs);
                SetTimeout(Ep4In, ReadTimeoutMs);
                SetTimeout(Ep8In, ReadTimeoutMs);
                // Pipe reset errors are ignored; the board answers or not on the first transfer.
                ResetPipe(Ep2Out);
                ResetPipe(Ep4In);
                // Waits 150 ms after the resets before reporting the device open.
                Thread.Sleep(150);
                return Task.FromResult(true);
            }
            catch (Exception)
            {
                // Releases any handles already stored, so a failed open leaves IsOpen false.
                Close();
                return Task.FromResult(false);
            }
        }

        /// <summary>Blocking EP2 write; IOException unless every byte went out.</summary>
        public Task WriteEp2Async(byte[] data, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(data);
            ct.ThrowIfCancellationRequested();
            // The method is not async, so an IOException from the write is thrown directly to the
            // caller rather than returned as a faulted task.
            lock (_ep2Lock) Write(Ep2Out, data, "EP2");
            return Task.CompletedTask;
        }

        /// <summary>WinUSB writes here are not queued, so a submission completes before it returns.</summary>
        public Task SubmitEp2Async(byte[] data, CancellationToken ct = default) => WriteEp2Async(data, ct);

        public void DrainEp2()
        {
            // Nothing is ever left in flight on EP2.
        }

        public Task WriteEp6Async(byte[] data, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(data);
            ct.ThrowIfCancellationRequested();
            lock (_ctrlLock) Write(Ep6Out, data, "EP6");
            return Task.CompletedTask;
        }

        /// <summary>Returns 0 when nothing arrived within the read timeout.</summary>
        public Task<int> ReadEp4Async(byte[] buffer, int offset, int count, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            lock (_ep4Lock) return Task.FromResult(Read(Ep4In, buffer, offset, count));
        }

        public Task<int> ReadEp8Async(byte[] buffer, int offset, int count, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            lock (_ctrlLock) return Task.FromResult(Read(Ep8In, buffer, offset, count));
        }

        /// <summary>The control lock spans both transfers so no other request slips between them.</summary>
        public Task<int> WriteEp6ReadEp8Async(byte[] writeData, byte[] readBuffer, int readOffset, int readCount, CancellationToken ct = default)
        {
            lock (_ctrlLock)
            {
                // The inner methods complete synchronously, so GetResult does not block; a failed
                // EP6 write throws before EP8 is read.
                WriteEp6Async(writeData, ct).GetAwaiter().GetResult();
                return ReadEp8Async(readBuffer, readOffset, readCount, ct);
            }
        }

        public void StartEp4Listener()
        {
            // Does nothing when closed or when a listener already runs, so repeated starts create
            // only one thread.
            if (!IsOpen || _listener is not null) return;
            var stop = new CancellationTokenSource();
            _listenerStop = stop;
            // The token comes from the local source, so a later swap of _listenerStop cannot
            // affect this thread. IsBackground keeps it from holding the process open.
            _listener = new Thread(() => ListenEp4(stop.Token)) { IsBackground = true, Name = "TELVIBEX EP4 listener" };
            _listener.Start();
        }

        public void StopEp4Listener()
        {
            // Exchanging both fields to null lets only one of two concurrent callers cancel and
            // dispose the token source.
            var stop = Interlocked.Exchange(ref _listenerStop, null);
            var listener = Interlocked.Exchange(ref _listener, null);
            if (stop is null) return;
            stop.Cancel();
            // The join is skipped on the listener thread itself, for example from an
            // Ep4FrameReceived handler, since a thread cannot wait for itself. Otherwise, the 100
            // ms listener timeout lets the loop see the cancel well within the one-second join.
            if (listener is not null && listener != Thread.CurrentThread) listener.Join(TimeSpan.FromSeconds(1));
            stop.Dispose();
        }

        public void ResetEp2OutPipe()
        {
            // The abort comes first so a blocked write holding the lock returns.
            if (IsOpen) WinUsb.WinUsb_AbortPipe(_winUsb, Ep2Out);
            lock (_ep2Lock) ResetPipe(Ep2Out);
        }

        public void ResetEp4InPipe()
        {
            if (IsOpen) WinUsb.WinUsb_AbortPipe(_winUsb, Ep4In);
            // Same order as ResetEp2OutPipe: the abort releases a reader blocked on EP4, so this
            // lock can be taken.
            lock (_ep4Lock) ResetPipe(Ep4In);
        }

        /// <summary>EP2 is drained and a running EP4 listener restarted; the device handle stays open.</summary>
        public bool ColdReArm()
        {
            if (!IsOpen) return false;
            DrainEp2();
            // Read before StopEp4Listener clears the field, so the listener is restarted only if
            // it was running.
            bool listening = _listener is not null;
            StopEp4Listener();
            // The listener is already stopped, so the reset does not compete with its reads; a
            // restarted listener sets its 100 ms timeout again.
            ResetEp4InPipe();
            if (listening) StartEp4Listener();
            return true;
        }

        /// <summary>
        /// Vendor IN request with wValue and wIndex 0, two bytes little-endian, so 0x34, 0x12 gives
        /// 0x1234. Any failure gives false with value 0.
        /// </summary>
        public bool TryVendorReadUInt16(byte bRequest, out ushort value)
        {
            value = 0;
            if (!IsOpen) return false;
            try
            {
                lock (_ctrlLock)
                {
                    // 0xC0 is a device-to-host, vendor-type, device-recipient request under the
                    // USB setup packet format; Length 2 asks for two bytes.
                    var setup = new WinUsb.SetupPacket { RequestType = 0xC0, Request = bRequest, Value = 0, Index = 0, Length = 2 };
                    var buffer = new byte[2];
                    // A reply shorter than 2 bytes counts as failure, leaving value at 0.
                    if (!WinUsb.WinUsb_ControlTransfer(_winUsb, setup, buffer, 2, out uint transferred, IntPtr.Zero) || transferred < 2)
                        return false;
                    value = (ushort)(buffer[0] | (buffer[1] << 8));
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Dispose()
        {
            // The listener loop ends before the handles it reads through are freed.
            StopEp4Listener();
            Close();
        }

        private void ListenEp4(CancellationToken ct)
        {
            var buffer = new byte[Ep4ReadBytes];
            // Replaces ReadTimeoutMs on EP4 for as long as this loop runs.
            SetTimeout(Ep4In, ListenerTimeoutMs);
            try
            {
                // IsOpen is checked on every pass, so the loop also ends once Close clears the
                // interface handle.
                while (!ct.IsCancellationRequested && IsOpen)
                {
                    int read;
                    // For example, a 30-byte read raises frames from offsets 0 and 12 and drops
                    // the last 6 bytes. A timeout returns 0 and simply loops.
                    lock (_ep4Lock) read = Read(Ep4In, buffer, 0, buffer.Length);
                    // Each full 12-byte frame is raised on this thread; a shorter remainder is
                    // dropped.
                    for (int j = 0; read - j >= 12; j += 12)
                        Ep4FrameReceived?.Invoke(buffer.AsSpan(j, 12).ToArray());
                }
            }
            finally
            {
                // Restores the normal read timeout, so later ReadEp4Async calls wait up to 1000 ms
                // again.
                if (IsOpen) SetTimeout(Ep4In, ReadTimeoutMs);
            }
        }

        private void Write(byte pipe, byte[] data, string name)
        {
            if (!IsOpen) throw new InvalidOperationException("Device not open.");
            bool ok = WinUsb.WinUsb_WritePipe(_winUsb, pipe, data, (uint)data.Length, out uint written, IntPtr.Zero);
            // A partial write counts as failure just like a false return. The message carries the
            // last Win32 error, kept because the import sets SetLastError.
            if (!ok || written != data.Length)
                throw new IOException($"WinUSB {name} write failed (ok={ok}, written={written}/{data.Length}, error={Marshal.GetLastWin32Error()}).");
        }

        private int Read(byte pipe, byte[] buffer, int offset, int count)
        {
            // A non-positive count, a closed device, a failed call and zero bytes all give 0, so
            // callers cannot tell a timeout from an error.
            if (!IsOpen || count <= 0) return 0;
            // Data lands in a fresh array and is copied to buffer at offset. For example, count 64
            // with 12 bytes received copies 12 bytes to buffer[offset..offset+11] and returns 12.
            var chunk = new byte[count];
            if (!WinUsb.WinUsb_ReadPipe(_winUsb, pipe, chunk, (uint)count, out uint read, IntPtr.Zero) || read == 0)
                return 0;
            int n = (int)Math.Min(read, (uint)count);
            Array.Copy(chunk, 0, buffer, offset, n);
            return n;
        }

        private void SetTimeout(byte pipe, uint milliseconds)
        {
            uint value = milliseconds;
            // Sets the WinUSB pipe transfer-timeout policy (0x03), passed as a 4-byte millisecond
            // value.
            WinUsb.WinUsb_SetPipePolicy(_winUsb, pipe, WinUsb.PipeTransferTimeout, sizeof(uint), ref value);
        }

        private void ResetPipe(byte pipe)
        {
            if (!IsOpen) return;
            // The abort cancels pending transfers on the pipe before the reset clears its state.
            WinUsb.WinUsb_AbortPipe(_winUsb, pipe);
            WinUsb.WinUsb_ResetPipe(_winUsb, pipe);
        }

        private void Close()
        {
            // The exchange makes repeated Close or Dispose calls free each handle once. The
            // interface handle is freed before the file handle it was initialised from.
            var winUsb = Interlocked.Exchange(ref _winUsb, IntPtr.Zero);
            if (winUsb != IntPtr.Zero) WinUsb.WinUsb_Free(winUsb);
            var device = Interlocked.Exchange(ref _device, IntPtr.Zero);
            if (device != IntPtr.Zero) TELVIBEXUsbInterop.CloseHandle(device);
        }

        /// <summary>winusb.dll entry points.</summary>
        private static class WinUsb
        {
            internal const uint PipeTransferTimeout = 0x03;

            /// <summary>
            /// Pack = 1 gives the 8-byte layout of a USB setup packet, which is passed by value to
            /// WinUsb_ControlTransfer.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Pack = 1)]
            internal struct SetupPacket
            {
                public byte RequestType;
                public byte Request;
                public ushort Value;
                public ushort Index;
                public ushort Length;
            }

            [DllImport("winusb.dll", SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            internal static extern bool WinUsb_Initialize(IntPtr deviceHandle, out IntPtr interfaceHandle);

            [DllImport("winusb.dll", SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            internal static extern bool WinUsb_Free(IntPtr interfaceHandle);

            [DllImport("winusb.dll", SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            internal static extern bool WinUsb_WritePipe(IntPtr interfaceHandle, byte pipeId, byte[] buffer, uint bufferLength,
                out uint lengthTransferred, IntPtr overlapped);

            [DllImport("winusb.dll", SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            internal static extern bool WinUsb_ReadPipe(IntPtr interfaceHandle, byte pipeId, byte[] buffer, uint bufferLength,
                out uint lengthTransferred, IntPtr overlapped);

            [DllImport("winusb.dll", SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            internal static extern bool WinUsb_SetPipePolicy(IntPtr interfaceHandle, byte pipeId, uint policyType, uint valueLength, ref uint value);

            [DllImport("winusb.dll", SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            internal static extern bool WinUsb_AbortPipe(IntPtr interfaceHandle, byte pipeId);

            [DllImport("winusb.dll", SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            internal static extern bool WinUsb_ResetPipe(IntPtr interfaceHandle, byte pipeId);

            [DllImport("winusb.dll", SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            internal static extern bool WinUsb_ControlTransfer(IntPtr interfaceHandle, SetupPacket setupPacket, byte[] buffer, uint bufferLength,
                out uint lengthTransferred, IntPtr overlapped);
        }
    }
}
