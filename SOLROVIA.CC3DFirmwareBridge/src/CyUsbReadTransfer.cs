/*
 * Wraps one asynchronous bulk IN read on a CyUSB endpoint as a small state machine driven by
 * Status. Begin allocates a fresh buffer, overlapped block and manual-reset event, then posts the
 * transfer. HasCompleted and Wait poll that event, and Finish or CancelAndFinish reap the
 * transfer, close the event and leave a final status. Begin refuses while a transfer is pending,
 * so every successful Begin must be followed by Finish or CancelAndFinish. The same _single,
 * _buffer, _length and _overlapped fields go by ref to both the begin and finish calls, so they
 * must not be replaced while a transfer is pending.
 */
#nullable enable
using System;
using CyUSB;
namespace SOLROVIA.CC3DFirmwareBridge
{
    /// <summary>
    /// One overlapped read posted on a CyUSB bulk IN endpoint. Every Begin gets a fresh event, so
    /// a completion signalled for an earlier transfer can never be taken for this one.
    /// </summary>
    internal sealed class CyUsbReadTransfer : IUsbReadTransfer
    {
        private readonly CyBulkEndPoint _endpoint;
        private byte[] _single = new byte[38];
        private byte[] _buffer = Array.Empty<byte>();
        private byte[] _overlapped = Array.Empty<byte>();
        private IntPtr _event;
        private int _length;

        public CyUsbReadTransfer(CyBulkEndPoint endpoint)
        {
            _endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
        }

        public bool NeedsFinish => Status == UsbReadStatus.Pending;

        /// <summary>
        /// A zero timeout makes this a non-blocking poll of the event. It is false whenever nothing
        /// is pending.
        /// </summary>
        public bool HasCompleted => NeedsFinish && _endpoint.WaitForXfer(_event, 0);

        public UsbReadStatus Status { get; private set; } = UsbReadStatus.Idle;

        public bool Begin(int wireCapacity, int timeoutMs)
        {
            if (NeedsFinish) return false;
            // Closes any handle still held so that replacing _event below cannot leak it.
            ReleaseEvent();
            _buffer = new byte[wireCapacity];
            // _length starts at the full capacity, and FinishDataXfer writes back the count
            // actually received.
            _length = wireCapacity;
            _overlapped = new byte[_endpoint.OverlapSignalAllocSize];
            _event = PInvoke.CreateEvent(0, 1, 0, 0);
            // The event is written into the overlapped bytes so that the completion signals this
            // transfer's own event.
            WriteEvent(_overlapped, _event);
            // Negative timeouts clamp to 0 before the uint cast, so -1 becomes 0 rather than
            // 4294967295.
            _endpoint.TimeOut = (uint)Math.Max(0, timeoutMs);
            if (!_endpoint.BeginDataXfer(ref _single, ref _buffer, ref _length, ref _overlapped))
            {
                Status = UsbReadStatus.Failed;
                ReleaseEvent();
                return false;
            }
            Status = UsbReadStatus.Pending;
            return true;
        }

        public bool Wait(int timeoutMs) => NeedsFinish && _endpoint.WaitForXfer(_event, (uint)Math.Max(0, timeoutMs));

        public UsbReadCompletion Finish()
        {
            // With nothing pending, the current status is handed back with no data, e.g. Idle or
            // Failed.
            if (!NeedsFinish) return new UsbReadCompletion(Status, Array.Empty<byte>());
            bool ok = _endpoint.FinishDataXfer(ref _single, ref _buffer, ref _length, ref _overlapped);
            ReleaseEvent();
            // A completion that reports zero bytes counts as Failed, not as an empty packet.
            if (!ok || _length <= 0)
            {
                Status = UsbReadStatus.Failed;
                return new UsbReadCompletion(Status, Array.Empty<byte>());
            }
            Status = UsbReadStatus.Completed;
            // The copy is trimmed to the reported length and never runs past the buffer. For
            // example, a capacity of 64 with 20 bytes received gives 20 bytes.
            byte[] data = new byte[Math.Min(_length, _buffer.Length)];
            Array.Copy(_buffer, data, data.Length);
            return new UsbReadCompletion(Status, data);
        }

        public string CancelAndFinish()
        {
            if (!NeedsFinish) return "Read transfer was not pending (" + Status + ").";
            // The transfer is aborted first, then reaped so its buffers are no longer in use.
            try { _endpoint.Abort(); } catch { }
            // Gives the abort up to 50 ms to signal before reaping. The wait result is ignored.
            _endpoint.WaitForXfer(_event, 50);
            try { _endpoint.FinishDataXfer(ref _single, ref _buffer, ref _length, ref _overlapped); } catch { }
            ReleaseEvent();
            Status = UsbReadStatus.TimedOut;
            return "Read transfer timed out and was cancelled (usbd=0x" + _endpoint.UsbdStatus.ToString("X8") + ").";
        }

        public void Dispose()
        {
            // A pending transfer is reaped before its event is closed.
            if (NeedsFinish) CancelAndFinish();
            ReleaseEvent();
        }

        private void ReleaseEvent()
        {
            if (_event == IntPtr.Zero) return;
            PInvoke.CloseHandle(_event);
            _event = IntPtr.Zero;
        }

        /// <summary>The event handle goes into OVERLAPPED.hEvent, little-endian at pointer width.</summary>
        private static void WriteEvent(byte[] overlapped, IntPtr handle)
        {
            int offset = System.Runtime.InteropServices.Marshal.OffsetOf<OVERLAPPED>("hEvent").ToInt32();
            // A buffer too short to hold the field is left as it is.
            if (overlapped.Length < offset + IntPtr.Size) return;
            long value = handle.ToInt64();
            // Lowest byte first. With an 8-byte IntPtr, byte i takes bits 8i to 8i+7 of the
            // handle.
            for (int i = 0; i < IntPtr.Size; i++) overlapped[offset + i] = (byte)(value >> (8 * i));
        }
    }
}
