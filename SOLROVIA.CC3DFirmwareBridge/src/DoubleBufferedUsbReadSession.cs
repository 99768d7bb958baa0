#nullable enable
using System;
namespace SOLROVIA.CC3DFirmwareBridge
{
    /// <summary>
    /// Where one read transfer stands. Idle until begun, Pending until it completes, then the
    /// outcome that Finish or CancelAndFinish left.
    /// </summary>
    internal enum UsbReadStatus
    {
        Idle,
        Pending,
        Completed,
        TimedOut,
        Failed,
        Cancelled,
    }

    /// <summary>
    /// What Finish hands back: the outcome and the bytes received, which are empty unless the
    /// status is Completed.
    /// </summary>
    internal readonly record struct UsbReadCompletion(UsbReadStatus Status, byte[] Data);

    /// <summary>
    /// Keeps two read transfers posted on the IN pipe, so a packet that arrives while the previous
    /// one is being handed out already has a buffer waiting. The pipe fills posted transfers in the
    /// order they were begun, so packets come back in wire order as long as the session always
    /// waits on the oldest one. ReadPacket has the shape of ReadPreparePacket.
    /// </summary>
    internal sealed class DoubleBufferedUsbReadSession : IDisposable
    {
        private readonly IUsbReadTransfer[] _transfers;
        /// <summary>
        /// Index of the oldest posted transfer, the one the next packet lands in.
        /// </summary>
        private int _next;

        public DoubleBufferedUsbReadSession(IUsbReadTransfer first, IUsbReadTransfer second)
        {
            _transfers = new[] { first, second };
        }

        /// <summary>
        /// Why the last read returned false: the cancelled transfer's own account on a timeout,
        /// otherwise the status it ended with.
        /// </summary>
        public string? LastFailure { get; private set; }

        public bool ReadPacket(int capacity, int timeoutMs, out byte[] response)
        {
            response = Array.Empty<byte>();
            // Both transfers are posted, oldest first, before waiting. One still in flight from an
            // earlier call keeps its place.
            for (int i = 0; i < _transfers.Length; i++)
            {
                IUsbReadTransfer transfer = _transfers[(_next + i) % _transfers.Length];
                if (!transfer.NeedsFinish && !transfer.Begin(capacity, timeoutMs))
                {
                    LastFailure = "Read transfer was not accepted (" + transfer.Status + ").";
                    return false;
                }
            }

            IUsbReadTransfer current = _transfers[_next];
            // Either way the oldest transfer is done with after this, so the other one, still
            // posted, takes the next packet.
            _next = (_next + 1) % _transfers.Length;
            if (!current.HasCompleted && !current.Wait(timeoutMs))
            {
                LastFailure = current.CancelAndFinish();
                return false;
            }

            UsbReadCompletion completion = current.Finish();
            if (completion.Status != UsbReadStatus.Completed)
            {
                LastFailure = "Read transfer ended " + completion.Status + ".";
                return false;
            }

            // Reposted at once, behind the other one, so two buffers wait while the caller handles
            // this packet. A refusal here is retried by the next call.
            current.Begin(capacity, timeoutMs);
            response = completion.Data;
            return true;
        }

        /// <summary>
        /// Transfers still in flight are cancelled and finished before they are released.
        /// </summary>
        public void Dispose()
        {
            foreach (IUsbReadTransfer transfer in _transfers)
            {
                if (transfer.NeedsFinish)
                    transfer.CancelAndFinish();
                transfer.Dispose();
            }
        }
    }
}
