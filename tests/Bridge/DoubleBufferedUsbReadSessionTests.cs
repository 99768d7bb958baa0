/*
 * Drives DoubleBufferedUsbReadSession against a simulated IN pipe whose two transfers share one
 * pipe. A packet goes to the oldest posted transfer still waiting, or else into a backlog that the
 * next Begin takes from. Each test can therefore stage reads, silent timeouts and driver timeouts
 * in a fixed order.
 */
using SOLROVIA.CC3DFirmwareBridge;
using Xunit;

namespace TELVIBEX.Tests.Bridge;

public class DoubleBufferedUsbReadSessionTests
{
    /// <summary>A simulated IN pipe: packets fill posted transfers in the order they were begun.</summary>
    private sealed class SimPipe
    {
        /// <summary>
        /// Packets that arrived while no transfer was posted; Begin hands them out in arrival
        /// order.
        /// </summary>
        public readonly Queue<byte[]> Backlog = new();
        /// <summary>
        /// Transfers begun while the backlog was empty, in begin order. Cancelled or finished ones
        /// stay here until Deliver drops them.
        /// </summary>
        public readonly Queue<SimTransfer> Posted = new();
        /// <summary>
        /// Makes every pending transfer report completion with no data, so its Finish returns
        /// TimedOut.
        /// </summary>
        public bool FailWithTimeout;

        public void Deliver(byte[] packet)
        {
            while (Posted.Count > 0 && !Posted.Peek().NeedsFinish) Posted.Dequeue();
            if (Posted.Count > 0) Posted.Dequeue().Data = packet;
            else Backlog.Enqueue(packet);
        }
    }

    private sealed class SimTransfer(SimPipe pipe) : IUsbReadTransfer
    {
        public byte[] Data;
        public bool NeedsFinish { get; private set; }
        /// <summary>
        /// Only a transfer that has begun and is not yet finished or cancelled can complete.
        /// </summary>
        public bool HasCompleted => NeedsFinish && (Data is not null || pipe.FailWithTimeout);
        public UsbReadStatus Status { get; private set; }

        public bool Begin(int wireCapacity, int timeoutMs)
        {
            (NeedsFinish, Status, Data) = (true, UsbReadStatus.Pending, null);
            if (pipe.Backlog.Count > 0) Data = pipe.Backlog.Dequeue();
            else pipe.Posted.Enqueue(this);
            return true;
        }

        /// <summary>
        /// Does not block and ignores the timeout, so a read with nothing delivered fails at once.
        /// </summary>
        public bool Wait(int timeoutMs) => HasCompleted;

        public UsbReadCompletion Finish()
        {
            NeedsFinish = false;
            Status = Data is null ? UsbReadStatus.TimedOut : UsbReadStatus.Completed;
            return new UsbReadCompletion(Status, Data ?? []);
        }

        public string CancelAndFinish()
        {
            (NeedsFinish, Status) = (false, UsbReadStatus.Cancelled);
            // The test compares LastFailure with this exact text.
            return "cancelled with no data";
        }

        public void Dispose() { }
    }

    private static (DoubleBufferedUsbReadSession, SimPipe) Open()
    {
        var pipe = new SimPipe();
        return (new DoubleBufferedUsbReadSession(new SimTransfer(pipe), new SimTransfer(pipe)), pipe);
    }

    [Fact]
    public void ReadsCompleteInWireOrderAcrossBothBuffers()
    {
        var (session, pipe) = Open();
        foreach (byte b in new byte[] { 1, 2, 3 }) pipe.Deliver([b]);
        for (byte b = 1; b <= 3; b++)
        {
            Assert.True(session.ReadPacket(512, 100, out byte[] response));
            Assert.Equal(new[] { b }, response);
        }
    }

    [Fact]
    public void TimedOutReadIsCancelledAndTheOtherBufferTakesTheNextPacket()
    {
        var (session, pipe) = Open();
        pipe.Deliver([1]);
        Assert.True(session.ReadPacket(512, 100, out _));
        // Nothing was delivered for this read, so Wait fails and the session cancels the transfer.
        Assert.False(session.ReadPacket(512, 100, out byte[] none));
        Assert.Empty(none);
        Assert.Equal("cancelled with no data", session.LastFailure);
        // The cancelled transfer no longer needs finishing, so Deliver passes it over.
        pipe.Deliver([2]);
        Assert.True(session.ReadPacket(512, 100, out byte[] next));
        Assert.Equal(new byte[] { 2 }, next);
    }

    [Fact]
    public void DriverTimeoutOnTheWireFailsTheRead()
    {
        var (session, pipe) = Open();
        pipe.FailWithTimeout = true;
        Assert.False(session.ReadPacket(512, 100, out byte[] response));
        Assert.Empty(response);
        Assert.Contains("TimedOut", session.LastFailure);
    }
}
