/*
 * Manages the EP4 listener thread under _disposeLock. StartEp4Listener starts one background
 * thread with its own CancellationTokenSource. StopEp4Listener cancels that source and joins the
 * thread for up to two seconds. The thread's finally clears the shared fields and, if Dispose ran
 * in the meantime, releases native resources itself. The loop either hands off to the
 * double-buffered reader or polls BulkTransfer with a 500 ms timeout, splitting each payload into
 * 12-byte frames.
 */
namespace TELVIBEX.Laser.Protocol.Usb;

using System;
using System.Runtime.InteropServices;
using System.Threading;
using TELVIBEX.Laser.Protocol;

/// <summary>
/// EP4 listener thread: start/stop and the single-slot read loop that splits
/// each payload into 12B frames.
/// </summary>
internal sealed partial class TELVIBEXSysTransport
{
    /// <summary>
    /// Raised on the listener thread once per 12-byte frame, each frame in a new array.
    /// </summary>
    public event Action<byte[]>? Ep4FrameReceived;
    private volatile bool _ep4Listening = false;
    private CancellationTokenSource? _ep4Cts;
    private Thread? _ep4Thread;

    public void StartEp4Listener()
    {
        lock (_disposeLock)
        {
            // Returns without action when disposal was requested, a listener is flagged, or an
            // earlier listener thread is still alive, so only one listener runs at a time.
            if (_disposeRequested || _ep4Listening || (_ep4Thread?.IsAlive ?? false))
                return;
            if (!IsOpen) return;
            _ep4Listening = true;
            var ownedCts = new CancellationTokenSource();
            _ep4Cts = ownedCts;
            // The thread gets its own CTS so its cleanup clears _ep4Cts only if no later start has
            // replaced it.
            _ep4Thread = new Thread(() => Ep4ListenerThreadMain(ownedCts))
            {
                IsBackground = true, Name = "TELVIBEXSys-ep4-listener"
            };
            _ep4Thread.Start();
        }
    }

    void IXD2DUsbTransport.StopEp4Listener()
    {
        _ = StopEp4Listener();
    }

    internal bool StopEp4Listener()
    {
        CancellationTokenSource? cts;
        Thread? thread;
        lock (_disposeLock)
        {
            _ep4Listening = false;
            cts = _ep4Cts;
            thread = _ep4Thread;
        }
        try { cts?.Cancel(); }
        catch (ObjectDisposedException) { /* cancellation raced a completed listener */ }
        if (thread is null)
            return true;
        // If this is called from the listener thread itself, for example from an Ep4FrameReceived
        // handler, joining would deadlock. It returns false instead, and Dispose leaves native
        // cleanup to that thread's finally.
        if (ReferenceEquals(thread, Thread.CurrentThread))
            return false;
        bool stopped = thread.Join(TimeSpan.FromSeconds(2));
        if (stopped)
        {
            lock (_disposeLock)
            {
                if (ReferenceEquals(_ep4Thread, thread))
                    _ep4Thread = null;
            }
        }
        return stopped;
    }

    private void Ep4ListenerThreadMain(CancellationTokenSource ownerCts)
    {
        try { Ep4ListenerLoop(ownerCts.Token); }
        catch (OperationCanceledException) { /* normal shutdown */ }
        catch (Exception ex)
        {
            TELVIBEX.Core.Diagnostics.HardwareRuntimeLog.Write("USB.Ep4ListenerFault",
                "EP4 listener stopped after an unexpected exception.", exception: ex);
        }
        finally
        {
            bool releaseNative;
            lock (_disposeLock)
            {
                _ep4Listening = false;
                if (ReferenceEquals(_ep4Thread, Thread.CurrentThread))
                    _ep4Thread = null;
                if (ReferenceEquals(_ep4Cts, ownerCts))
                    _ep4Cts = null;
                // Dispose skips ReleaseNativeResources when the stop did not complete, so the
                // exiting listener performs it here once it sees the flag.
                releaseNative = _disposeRequested;
            }
            ownerCts.Dispose();
            if (releaseNative)
                ReleaseNativeResources();
        }
    }

    private void Ep4ListenerLoop(CancellationToken ct)
    {
        if (DoubleBufferedEp4)
        { Ep4ListenerLoopDoubleBuffered(ct); return; }
        byte[]? buf;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                buf = BulkTransfer(132, null, isRead: true, readTimeoutMs: 500, maxLen: 512, ct: ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            // A failed or empty read backs off 10 ms before polling again.
            if (buf == null || buf.Length == 0) { Thread.Sleep(10); continue; }
            for (int off = 0; buf.Length - off >= 12; off += 12)
            {
                var frame = new byte[12];
                Array.Copy(buf, off, frame, 0, 12);
                Ep4FrameReceived?.Invoke(frame);
            }
        }
    }
}
