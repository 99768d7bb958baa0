/*
 * Simulates the transport in memory with no hardware. Bytes written to EP2 are queued and returned
 * by EP4 reads, and each EP6 write of at least 12 bytes queues a 12-byte reply for EP8 reads.
 * Reads never wait: they return whatever is queued, possibly nothing. An optional background
 * thread takes whole 12-byte frames off the EP4 queue and raises Ep4FrameReceived, competing with
 * ReadEp4Async for the same bytes.
 */
namespace TELVIBEX.Laser.Protocol.Usb
{
    using System.Collections.Concurrent;

    internal sealed class LoopbackTELVIBEXUsbTransport : IXD2DUsbTransport
    {
        /// <summary>
        /// Byte queues shared by writers, readers and the listener thread. ConcurrentQueue lets
        /// them run at the same time without locks.
        /// </summary>
        private readonly ConcurrentQueue<byte> _ep4Buffer = new();
        private readonly ConcurrentQueue<byte> _ep8Buffer = new();
        private volatile bool _ep4Listening;
        private CancellationTokenSource? _cts;
        private Thread? _listenerThread;

        /// <summary>
        /// One 12-byte reply is queued up front, so the first EP8 read returns data without a prior
        /// EP6 write.
        /// </summary>
        /// <param name="simulateOk">false: opening reports failure, as an absent board would.</param>
        /// <param name="startActive">false: the transport counts as closed until it is opened.</param>
        public LoopbackTELVIBEXUsbTransport(bool simulateWokenBoard = true, bool simulateOk = true, bool startActive = true)
        {
            _simulateOk = simulateOk;
            _active = startActive;
            if (simulateWokenBoard)
            {
                // The preloaded reply carries the same byte 0 and byte 2 values that WriteEp6Async
                // stamps on its echoes.
                byte[] healthy = new byte[12];
                healthy[0] = 0x01;
                healthy[1] = 0x03;
                healthy[2] = 0x02;
                for (int i = 0; i < 12; i++)
                    _ep8Buffer.Enqueue(healthy[i]);
            }
        }

        private readonly bool _simulateOk;
        private volatile bool _active;

        public bool IsOpen => _active;

        public void Dispose() => StopEp4Listener();

        /// <summary>
        /// Succeeds only when simulateOk is set. A failed open leaves _active as the constructor
        /// set it.
        /// </summary>
        public Task<bool> OpenAsync(string devicePath, CancellationToken ct = default)
        {
            if (_simulateOk)
                _active = true;
            return Task.FromResult(_simulateOk);
        }

        public Task WriteEp2Async(byte[] data, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            foreach (byte b in data)
                _ep4Buffer.Enqueue(b);
            return Task.CompletedTask;
        }

        /// <summary>
        /// There is no ring here, so queued and direct writes behave the same and DrainEp2 has
        /// nothing to wait for.
        /// </summary>
        public Task SubmitEp2Async(byte[] data, CancellationToken ct = default) => WriteEp2Async(data, ct);

        public void DrainEp2()
        {
        }

        public Task WriteEp6Async(byte[] data, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            // Writes shorter than 12 bytes queue nothing. Longer ones echo only their first 12
            // bytes, with byte 0 set to 0x01 and byte 2 to 0x02, so a 16-byte write yields one
            // 12-byte reply.
            if (data.Length >= 12)
            {
                var res = new byte[12];
                Array.Copy(data, res, 12);
                res[0] = 0x01;

                if (res.Length >= 3)
                {
                    res[2] = 0x02;
                }

                foreach (byte b in res)
                    _ep8Buffer.Enqueue(b);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Copies up to count queued bytes into buffer from offset and returns how many it copied,
        /// 0 when the queue is empty.
        /// </summary>
        public Task<int> ReadEp4Async(byte[] buffer, int offset, int count, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            int read = 0;
            while (read < count && _ep4Buffer.TryDequeue(out byte b))
            {
                buffer[offset + read] = b;
                read++;
            }

            return Task.FromResult(read);
        }

        public Task<int> ReadEp8Async(byte[] buffer, int offset, int count, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            int read = 0;
            while (read < count && _ep8Buffer.TryDequeue(out byte b))
            {
                buffer[offset + read] = b;
                read++;
            }

            return Task.FromResult(read);
        }

        /// <summary>
        /// The read follows the write at once, so it returns any earlier unread bytes, such as the
        /// preloaded reply, ahead of the new echo.
        /// </summary>
        public Task<int> WriteEp6ReadEp8Async(byte[] writeData, byte[] readBuffer, int readOffset, int readCount, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            WriteEp6Async(writeData, ct).GetAwaiter().GetResult();
            return ReadEp8Async(readBuffer, readOffset, readCount, ct);
        }

        public event Action<byte[]>? Ep4FrameReceived;

        /// <summary>
        /// A second start does nothing. The thread is a background thread, so it does not keep the
        /// process alive.
        /// </summary>
        public void StartEp4Listener()
        {
            if (_ep4Listening)
                return;
            _ep4Listening = true;
            _cts = new CancellationTokenSource();
            _listenerThread = new Thread(() => ListenerLoop(_cts.Token))
            {
                IsBackground = true,
                Name = "TELVIBEX-ep4-loopback",
            };
            _listenerThread.Start();
        }

        /// <summary>
        /// Waits at most 2 s for the thread to end. The thread checks the token after each frame or
        /// each 10 ms sleep.
        /// </summary>
        public void StopEp4Listener()
        {
            _ep4Listening = false;
            _cts?.Cancel();
            _listenerThread?.Join(2000);
            _listenerThread = null;
        }

        public void ResetEp2OutPipe()
        {
        }

        public void ResetEp4InPipe()
        {
        }

        public bool ColdReArm() => false;

        public bool TryVendorReadUInt16(byte bRequest, out ushort value)
        {
            value = 0;
            return false;
        }

        /// <summary>
        /// Takes a frame only once 12 bytes are queued. If another reader empties the queue midway,
        /// the partial frame is dropped, not raised. Handlers run on this listener thread.
        /// </summary>
        private void ListenerLoop(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                if (_ep4Buffer.Count >= 12)
                {
                    var frame = new byte[12];
                    bool complete = true;
                    for (int i = 0; i < 12; i++)
                    {
                        if (!_ep4Buffer.TryDequeue(out frame[i]))
                        {
                            complete = false;
                            break;
                        }
                    }

                    if (complete)
                        Ep4FrameReceived?.Invoke(frame);
                }
                else
                {
                    Thread.Sleep(10);
                }
            }
        }
    }
}
