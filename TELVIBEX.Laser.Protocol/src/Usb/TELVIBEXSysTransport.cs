/*
 * Drives the device through a Windows handle using DeviceIoControl transfers. Each transfer is a
 * 38-byte header (endpoint at byte 13, header length at offset 30, payload length at offset 34)
 * followed by the payload. Opening either primes the handle directly or delegates to
 * TELVIBEXColdWaker. EP2 writes take one of three paths: the per-call BulkTransfer, a reusable
 * native slot, or the two-slot overlapped ring. Each EP2 completion is checked against a
 * byte-count convention learned from the first good write. DeviceIoControl submissions on _handle
 * are made under _ioLock, and Dispose coordinates with the EP4 listener so native resources are
 * released at most once.
 */
namespace TELVIBEX.Laser.Protocol.Usb;

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core.Diagnostics;
using static TELVIBEXUsbInterop;

/// <summary>
/// USB 传输层：纯 P/Invoke kernel32 DeviceIoControl 直通 XFER。
/// </summary>
internal sealed partial class TELVIBEXSysTransport : IXD2DUsbTransport, IDisposable
{
    /// <summary>
    /// Values stored in _ep2WriteCompletionConvention.
    /// </summary>
    internal const int Ep2WriteCompletionPayloadOnly = 1;
    internal const int Ep2WriteCompletionHeaderAndPayload = 2;

    private const int BulkHeaderBytes = 38;
    /// <summary>
    /// Set once in EnsureCompleteEp2Write through CompareExchange; every later EP2 completion
    /// checked there must match it exactly.
    /// </summary>
    private int _ep2WriteCompletionConvention; // 0 = not yet established

    /// <summary>
    /// Classifies which EP2 write-completion convention a completion matches (0 when neither);
    /// a short or inconsistent completion refuses the write and never resubmits a caller batch.
    /// </summary>
    internal static int ClassifyCompleteEp2Write(uint actual, int payloadLength)
    {
        if (payloadLength < 0) return 0;
        // Example with payloadLength 100: actual 138 is header-and-payload, actual 100 is
        // payload-only, and any other count such as 120 gives 0.
        if (actual == (uint)(BulkHeaderBytes + payloadLength))
            return Ep2WriteCompletionHeaderAndPayload;
        if (actual == (uint)payloadLength)
            return Ep2WriteCompletionPayloadOnly;
        return 0;
    }

    internal const string ReusableSyncEp2EnvironmentVariable = "TELVIBEX_EP2_REUSE_SYNC_SLOT";
    internal const int ReusableSyncEp2MaxPayloadBytes = 504;
    private const int ReusableSyncEp2SlotBytes = BulkHeaderBytes + ReusableSyncEp2MaxPayloadBytes;

    /// <summary>
    /// Read once from the environment at type initialisation. When the variable is unset, or holds
    /// anything other than the four opt-out words, the reusable slot is enabled.
    /// </summary>
    public static bool ReusableSyncEp2Enabled =
        IsReusableSyncEp2Requested(Environment.GetEnvironmentVariable(ReusableSyncEp2EnvironmentVariable));

    /// <summary>
    /// Opt-in/ablation switch for the default synchronous EP2 writer. Explicit opt-out
    /// values restore the historical per-write allocation at startup, without rebuild.
    /// </summary>
    internal static bool IsReusableSyncEp2Requested(string? value)
    {
        // Trimmed and case-insensitive, so " OFF " disables the slot, while null, "1" or "true"
        // leave it enabled.
        var normalized = value?.Trim();
        return !(string.Equals(normalized, "0", StringComparison.OrdinalIgnoreCase)
                 || string.Equals(normalized, "false", StringComparison.OrdinalIgnoreCase)
                 || string.Equals(normalized, "no", StringComparison.OrdinalIgnoreCase)
                 || string.Equals(normalized, "off", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Payloads of 0 to 504 bytes fit the 542-byte slot; larger ones fall back to BulkTransfer.
    /// </summary>
    internal static bool ShouldUseReusableSyncEp2Slot(bool enabled, int payloadBytes)
        => enabled && payloadBytes >= 0 && payloadBytes <= ReusableSyncEp2MaxPayloadBytes;

    private void EnsureCompleteEp2Write(uint actual, int payloadLength)
    {
        var observed = ClassifyCompleteEp2Write(actual, payloadLength);
        // A count that fits neither convention fails before anything is learned.
        if (observed == 0)
        {
            ThrowIncompleteEp2Write(actual, payloadLength,
                Volatile.Read(in _ep2WriteCompletionConvention));
        }

        var established = Volatile.Read(in _ep2WriteCompletionConvention);
        if (established == 0)
        {
            // The first writer to classify a completion fixes the convention; a racing thread that
            // loses the exchange adopts the winner's value rather than its own.
            var winning = Interlocked.CompareExchange(ref _ep2WriteCompletionConvention, observed, 0);
            established = winning == 0 ? observed : winning;
            if (winning == 0)
            {
                HardwareRuntimeLog.Write(
                    "V3.Ep2WriteCompletionConvention",
                    established == Ep2WriteCompletionHeaderAndPayload
                        ? "cyusb3 reports buffered EP2 completion as header+payload"
                        : "cyusb3 reports buffered EP2 completion as payload only",
                    new Dictionary<string, object>
                    {
                        ["actual"] = actual,
                        ["payload"] = payloadLength,
                        ["convention"] = established
                    });
            }
        }
        // Checks against the established convention, so a count that fits only the other
        // convention is still refused (for example 100 when 138 is expected).
        var expected = (uint)(established == Ep2WriteCompletionHeaderAndPayload
            ? BulkHeaderBytes + payloadLength
            : payloadLength);
        if (actual != expected)
            ThrowIncompleteEp2Write(actual, payloadLength, established);
    }

    /// <summary>
    /// Logs the IOException together with the actual and payload counts, then throws that same
    /// exception.
    /// </summary>
    private static void ThrowIncompleteEp2Write(uint actual, int payloadLength, int convention)
    {
        var conventionText = convention switch
        {
            Ep2WriteCompletionPayloadOnly => "payload-only",
            Ep2WriteCompletionHeaderAndPayload => "header+payload",
            _ => "not-established"
        };
        var ex = new System.IO.IOException(
            $"EP2 short/inconsistent write completion: actual={actual}, " +
            $"payload={payloadLength}, convention={conventionText}.");
        HardwareRuntimeLog.Write(
            "V3.Ep2WriteIncomplete",
            "Host USB driver did not confirm the complete EP2 batch.",
            new Dictionary<string, object>
            {
                ["actual"] = actual,
                ["payload"] = payloadLength,
                ["convention"] = conventionText
            },
            ex);
        throw ex;
    }
    /// <summary>
    /// Selects OpenSimple instead of TELVIBEXColdWaker.WakeFull in OpenAsync.
    /// </summary>
    private readonly bool _directOpen;
    private IntPtr _handle = IntPtr.Zero;

    /// <summary>
    /// preferGenericBulkIo: every EP2 write takes the plain per-call BulkTransfer, never the
    /// reusable slot or the overlapped ring.
    /// </summary>
    private readonly bool _preferGenericBulkIo;

    public TELVIBEXSysTransport(bool directOpen = false, bool preferGenericBulkIo = false)
    {
        _directOpen = directOpen;
        _preferGenericBulkIo = preferGenericBulkIo;
    }
    /// <summary>
    /// Both zero and the -1 invalid-handle value count as closed.
    /// </summary>
    public bool IsOpen => _handle != IntPtr.Zero && _handle != new IntPtr(-1);

    /// <summary>
    /// Held around each DeviceIoControl submission on _handle and around InFlight updates of the
    /// reusable slot.
    /// </summary>
    private readonly object _ioLock = new();
    /// <summary>
    /// Keeps an EP6 write and the EP8 read after it from interleaving with another paired call.
    /// </summary>
    private readonly object _sequenceLock = new();
    /// <summary>
    /// The last GetOverlappedResult error seen by BulkTransfer, paired with _ovlErrRepeat, which
    /// counts how many times in a row it occurred.
    /// </summary>
    private int _lastOvlErr = -1;
    private long _ovlErrRepeat;
    private readonly object _disposeLock = new();
    private readonly object _syncEp2WriteLock = new();
    private readonly object _syncEp2ResetLock = new();
    private readonly object _ep2SubmitLock = new();
    private volatile bool _disposeRequested;
    private bool _nativeResourcesReleased;

    /// <summary>
    /// Sets the disposal flag first, so new reusable-slot writes and listener starts are refused,
    /// then stops the listener. If the listener could not be joined, its own thread releases native
    /// resources when it exits.
    /// </summary>
    public void Dispose()
    {
        lock (_disposeLock)
        {
            _disposeRequested = true;
        }

        if (!StopEp4Listener())
            return;

        ReleaseNativeResources();
    }

    private void ReleaseNativeResources()
    {
        lock (_disposeLock)
        {
            if (_nativeResourcesReleased)
                return;

            // Locks are taken in the order _disposeLock, _syncEp2ResetLock, _syncEp2WriteLock.
            // Raising the reset flag and cancelling the pending IRP first lets a writer blocked in
            // its wait finish and release the write lock.
            lock (_syncEp2ResetLock)
            {
                _syncEp2ResetRequested = true;
                CancelReusableSyncEp2InFlight();
                lock (_syncEp2WriteLock)
                {
                    FreeReusableSyncEp2SlotLocked();
                    FreeRing();
                    // The handle is closed only after the reusable slot and the ring have had
                    // their pending I/O cancelled and been freed.
                    if (IsOpen) { CloseHandle(_handle); _handle = IntPtr.Zero; }
                }
            }

            _nativeResourcesReleased = true;
        }
    }

    /// <summary>
    /// Completes synchronously; on failure _handle is set to zero so IsOpen reports false.
    /// </summary>
    public Task<bool> OpenAsync(string devicePath, CancellationToken ct = default)
    {
        if (_directOpen)
        {
            var handle = OpenSimple(devicePath);
            if (handle == IntPtr.Zero)
            { _handle = IntPtr.Zero; return Task.FromResult(false); }
            _handle = handle; return Task.FromResult(true);
        }
        // Any nonzero code from WakeFull counts as failure.
        var code = TELVIBEXColdWaker.WakeFull(devicePath, out var h);
        if (code != 0) { _handle = IntPtr.Zero; return Task.FromResult(false); }
        _handle = h; return Task.FromResult(true);
    }

    private static IntPtr OpenSimple(string devicePath)
    {
        // GENERIC_READ|GENERIC_WRITE, FILE_SHARE_READ|FILE_SHARE_WRITE, OPEN_EXISTING, FILE_FLAG_OVERLAPPED
        var h = CreateFileA(devicePath, 0xC0000000u, 3u,
                            IntPtr.Zero, 3u, 0x40000000u, IntPtr.Zero);
        // CreateFileA reports failure as -1, which is normalised to zero here.
        if (h == IntPtr.Zero || h == new IntPtr(-1)) return IntPtr.Zero;
        var prime = new byte[]  { 0x02, 0x00, 0x5A, 0x00, 0x00 };
        var reset = new byte[]  { 0x84, 0x00, 0x02, 0x00, 0x00 };
        // Both 5-byte commands go out through IoctlBuffered with their results ignored, followed
        // by a 150 ms pause before the handle is returned.
        IoctlBuffered(h, 0x220038u, prime, 5, out _);
        IoctlBuffered(h, 0x220038u, reset, 5, out _);
        Thread.Sleep(150);
        return h;
    }

    /// <summary>
    /// Copies inBuf into a zero-padded native buffer of max(input, output) bytes and issues
    /// DeviceIoControl with no OVERLAPPED block. It returns only the bytes the driver reported.
    /// </summary>
    private static bool IoctlBuffered(IntPtr h, uint ioctl, byte[] inBuf, int outSize, out byte[] outData)
    {
        var size = Math.Max(inBuf.Length, outSize);
        var buf = Marshal.AllocHGlobal(size);
        try
        {
            for (int i = 0; i < size; i++) Marshal.WriteByte(buf, i, i < inBuf.Length ? inBuf[i] : (byte)0);
            if (!DeviceIoControl(h, ioctl, buf, (uint)inBuf.Length, buf, (uint)outSize, out var returned, IntPtr.Zero))
            {
                Marshal.GetLastWin32Error();
                outData = Array.Empty<byte>();
                return false;
            }
            outData = new byte[returned];
            Marshal.Copy(buf, outData, 0, (int)returned);
            return true;
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    /// <summary>
    /// Drains queued overlapped writes first, so a synchronous write cannot overtake them on the
    /// pipe.
    /// </summary>
    public Task WriteEp2Async(byte[] data, CancellationToken ct = default)
    {
        // 上一批若还在飞需先收割；此后同步写安全。
        DrainEp2();
        // Null is treated as a zero-length payload further down.
        if (data == null || data.Length <= Ep2SplitThresholdBytes)
        {
            WriteEp2Chunk(data, ct);
        }
        else
        {
            const int frameSize = 12;
            // 16384 rounded down to whole 12-byte frames is 16380. Example: 40000 bytes go out as
            // chunks of 16380, 16380 and 7240.
            const int maxChunkBytes = Ep2SplitThresholdBytes / frameSize * frameSize;
            int off = 0;
            while (off < data.Length)
            {
                ct.ThrowIfCancellationRequested();
                var len = Math.Min(maxChunkBytes, data.Length - off);
                var sub = new byte[len];
                Array.Copy(data, off, sub, 0, len);
                WriteEp2Chunk(sub, ct);
                // off advances by the full chunk size; the Math.Min above keeps the final copy in
                // range.
                off += maxChunkBytes;
            }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// A timeout or cancellation merely stops this side from waiting; the host/cyusb3 stack
    /// may still complete the bulk out transfer. Blindly rewriting the same batch
    /// can therefore duplicate a control packet that is no longer valid in the next phase.
    /// Recovery belongs in the complete pipe-reset -> verify -> resend transaction.
    /// Keep this false until that hardware-verified transaction exists.
    /// </summary>
    internal static bool MayRetryWriteAfterIndeterminateCompletion() => false;

    /// <summary>
    /// A false from TryWriteEp2Chunk becomes a TimeoutException because retry is disabled;
    /// exceptions such as IOException or cancellation pass through unchanged.
    /// </summary>
    private void WriteEp2Chunk(byte[] data, CancellationToken ct)
    {
        if (TryWriteEp2Chunk(data, ct))
            return;

        if (!MayRetryWriteAfterIndeterminateCompletion())
            throw new TimeoutException(
                $"EP2 write completion is indeterminate ({(data?.Length ?? 0)}B)");
        if (TryWriteEp2Chunk(data, ct)) return;
        throw new TimeoutException($"EP2 write failed after retry ({(data?.Length ?? 0)}B)");
    }

    /// <summary>
    /// Uses the reusable slot unless generic bulk I/O was requested or the payload is over 504
    /// bytes; both paths wait up to ReapTimeoutMs.
    /// </summary>
    private bool TryWriteEp2Chunk(byte[] data, CancellationToken ct)
    {
        var payloadLength = data?.Length ?? 0;
        if (!_preferGenericBulkIo && ShouldUseReusableSyncEp2Slot(ReusableSyncEp2Enabled, payloadLength))
            return ReusableSyncEp2Transfer(data, ReapTimeoutMs, ct);

        return BulkTransfer(2, data, isRead: false, readTimeoutMs: ReapTimeoutMs, ct: ct) != null;
    }

    /// <summary>
    /// Sends one EP2 payload through the shared reusable slot while holding _syncEp2WriteLock. It
    /// waits on the completion event, and also on a cancel event when the token can be cancelled.
    /// It returns false on a refused IOCTL, a timeout or a failed completion, and throws on
    /// cancellation, reset or disposal. On success it verifies the completed byte count.
    /// </summary>
    private bool ReusableSyncEp2Transfer(byte[] data, int timeoutMs, CancellationToken ct)
    {
        if (!IsOpen)
            throw new InvalidOperationException("Device not open.");

        ct.ThrowIfCancellationRequested();
        lock (_syncEp2WriteLock)
        {
            if (_disposeRequested)
                throw new ObjectDisposedException(nameof(TELVIBEXSysTransport));

            if (!IsOpen)
                throw new InvalidOperationException("Device not open.");

            EnsureReusableSyncEp2SlotLocked();
            var slot = _syncEp2Slot!;
            var dataLength = data?.Length ?? 0;
            var totalLength = BulkHeaderBytes + dataLength;

            // The header is zeroed on every call because the slot is reused; bytes past dataLength
            // are left as they are because only totalLength bytes are submitted.
            for (int i = 0; i < BulkHeaderBytes; i++)
                Marshal.WriteByte(slot.Buf, i, 0);
            Marshal.WriteByte(slot.Buf, 13, 2);
            Marshal.WriteInt32(slot.Buf, 30, BulkHeaderBytes);
            Marshal.WriteInt32(slot.Buf, 34, dataLength);
            if (dataLength > 0)
                Marshal.Copy(data!, 0, slot.Buf + BulkHeaderBytes, dataLength);

            ResetEvent(slot.HEvent);
            ResetEvent(slot.HCancel);
            Marshal.StructureToPtr(new OVERLAPPED { hEvent = slot.HEvent }, slot.OvlPtr, false);
            // The callback only signals HCancel, so the waiting thread, not the token's thread,
            // does the cancel and reap.
            var cancellationRegistration = default(CancellationTokenRegistration);
            if (ct.CanBeCanceled)
            {
                cancellationRegistration = ct.Register(state =>
                {
                    try
                    {
                        SetEvent((IntPtr)state!);
                    }
                    catch
                    {
                        /* transfer teardown owns final reaping */
                    }
                }, slot.HCancel);
            }

            try
            {
                bool ok;
                int err;
                lock (_ioLock)
                {
                    // Checked under _ioLock, the lock the reset and dispose cancel passes take.
                    // Once one of those has started, no new IRP can be submitted after it has
                    // examined InFlight.
                    if (_disposeRequested)
                        throw new ObjectDisposedException(nameof(TELVIBEXSysTransport));
                    if (_syncEp2ResetRequested)
                        throw new OperationCanceledException(
                            "EP2 write interrupted by pipe reset.", ct);
                    ok = DeviceIoControl(_handle, 0x220024u,
                        slot.Buf, (uint)totalLength, slot.Buf, (uint)totalLength,
                        out _, slot.OvlPtr);
                    err = ok ? 0 : Marshal.GetLastWin32Error();
                    // InFlight is true only while an IRP is pending, which is what the cancel
                    // paths test.
                    slot.InFlight = !ok && err == 997 /* ERROR_IO_PENDING */;
                }
                if (!ok && err != 997)
                    return false;

                if (!ok)
                {
                    // WaitHandles holds the completion event at index 0 and the cancel event at
                    // index 1.
                    var waitResult = ct.CanBeCanceled
                        ? WaitForMultipleObjects(2, slot.WaitHandles, false, (uint)timeoutMs)
                        : WaitForSingleObject(slot.HEvent, (uint)timeoutMs);
                    if (waitResult == 1 /* WAIT_OBJECT_0 + 1: cancel event */)
                    {
                        CancelAndReapReusableSyncEp2(slot);
                        throw new OperationCanceledException(ct);
                    }
                    // Any result other than completion of index 0, such as a timeout, cancels and
                    // reaps the IRP and reports failure.
                    if (waitResult == 258 /* WAIT_TIMEOUT */ || waitResult != 0 /* WAIT_OBJECT_0 */)
                    {
                        CancelAndReapReusableSyncEp2(slot);
                        return false;
                    }
                }

                bool opResult;
                // Does not block: either the event was signalled or the IOCTL completed
                // immediately.
                opResult = GetOverlappedResult(_handle, slot.OvlPtr, out var actual, false);
                lock (_ioLock)
                {
                    slot.InFlight = false;
                }
                if (opResult)
                {
                    EnsureCompleteEp2Write(actual, dataLength);
                    return true;
                }

                // A completion failed by CancelIoEx from a reset or Dispose surfaces as
                // cancellation rather than as a plain false.
                if (_syncEp2ResetRequested || _disposeRequested)
                    throw new OperationCanceledException(
                        "EP2 write interrupted by pipe reset or disposal.", ct);
                if (Marshal.GetLastWin32Error() == 170 /* ERROR_BUSY */)
                    Thread.Sleep(20);
                return false;
            }
            finally
            {
                try
                {
                    cancellationRegistration.Dispose();
                }
                finally
                {
                    // Runs on every exit but does nothing once InFlight is false, so only an
                    // abandoned IRP is cancelled and waited out.
                    CancelAndReapReusableSyncEp2(slot);
                }
            }
        }
    }

    /// <summary>
    /// Builds the slot on first use under _syncEp2WriteLock. If anything fails, the partly built
    /// slot is freed and _syncEp2Slot stays null, so the next write tries again.
    /// </summary>
    private void EnsureReusableSyncEp2SlotLocked()
    {
        if (_syncEp2Slot != null)
            return;

        var slot = new SyncEp2Slot();
        try
        {
            slot.Buf = Marshal.AllocHGlobal(ReusableSyncEp2SlotBytes);
            slot.OvlPtr = Marshal.AllocHGlobal(Marshal.SizeOf<OVERLAPPED>());
            slot.HEvent = CreateEventA(IntPtr.Zero, true, false, null);
            if (slot.HEvent == IntPtr.Zero)
                throw new System.IO.IOException(
                    $"CreateEvent for reusable EP2 completion failed ({Marshal.GetLastWin32Error()}).");
            slot.HCancel = CreateEventA(IntPtr.Zero, true, false, null);
            if (slot.HCancel == IntPtr.Zero)
                throw new System.IO.IOException(
                    $"CreateEvent for reusable EP2 cancellation failed ({Marshal.GetLastWin32Error()}).");
            slot.WaitHandles = new[] { slot.HEvent, slot.HCancel };
            _syncEp2Slot = slot;
        }
        catch
        {
            FreeReusableSyncEp2SlotResources(slot);
            throw;
        }
    }

    /// <summary>
    /// Only requests cancellation; the writer that owns the slot waits the IRP out in
    /// CancelAndReapReusableSyncEp2.
    /// </summary>
    private void CancelReusableSyncEp2InFlight()
    {
        lock (_ioLock)
        {
            var slot = _syncEp2Slot;
            if (slot?.InFlight == true && IsOpen)
            {
                try { CancelIoEx(_handle, slot.OvlPtr); } catch { /* wait below reaps the IRP */ }
            }
        }
    }

    /// <summary>
    /// Cancels under _ioLock but waits outside it, so other submissions are not blocked while the
    /// IRP drains. InFlight is cleared even if the wait throws.
    /// </summary>
    private void CancelAndReapReusableSyncEp2(SyncEp2Slot slot)
    {
        bool reap;
        lock (_ioLock)
        {
            reap = slot?.InFlight == true;
            if (reap && IsOpen)
            {
                try { CancelIoEx(_handle, slot!.OvlPtr); } catch { /* drain below is authoritative */ }
            }
        }
        if (!reap)
            return;
        try { GetOverlappedResult(_handle, slot.OvlPtr, out _, true); }
        catch { /* partial I/O may remain after native cancellation */ }
        finally
        {
            lock (_ioLock) { slot.InFlight = false; }
        }
    }

    /// <summary>
    /// The caller holds _syncEp2WriteLock, so no writer is using the slot while it is freed.
    /// </summary>
    private void FreeReusableSyncEp2SlotLocked()
    {
        var slot = _syncEp2Slot;
        _syncEp2Slot = null;
        if (slot == null)
            return;
        FreeReusableSyncEp2SlotResources(slot);
    }

    private static void FreeReusableSyncEp2SlotResources(SyncEp2Slot slot)
    {
        if (slot == null)
            return;
        if (slot.OvlPtr != IntPtr.Zero) Marshal.FreeHGlobal(slot.OvlPtr);
        if (slot.HEvent != IntPtr.Zero) CloseHandle(slot.HEvent);
        if (slot.HCancel != IntPtr.Zero) CloseHandle(slot.HCancel);
        if (slot.Buf != IntPtr.Zero) Marshal.FreeHGlobal(slot.Buf);
    }

    /// <summary>
    /// Native state for one slot of the EP2 ring or the EP4 double-buffered reader; an InFlight IRP
    /// must be cancelled and reaped before the memory is reused or freed.
    /// </summary>
    private sealed class OvlSlot
    {
        public IntPtr Buf, OvlPtr, HEvent;
        public bool InFlight;
        /// <summary>EP2 payload length of the queued write, kept for the completion check.</summary>
        public int PayloadLength;
    }

    /// <summary>
    /// WaitHandles caches both events in the order the WaitForMultipleObjects result indexes refer
    /// to.
    /// </summary>
    private sealed class SyncEp2Slot
    {
        public IntPtr Buf, OvlPtr, HEvent, HCancel;
        public IntPtr[] WaitHandles = Array.Empty<IntPtr>();
        public bool InFlight;
    }

    /// <summary>
    /// Uses the ring only when it is enabled, generic I/O is off, and the payload is 1 to 504
    /// bytes. Anything else, including null or empty data, goes through WriteEp2Async, which drains
    /// the ring first.
    /// </summary>
    public Task SubmitEp2Async(byte[] data, CancellationToken ct = default)
    {
        if (_preferGenericBulkIo || !OverlappedEp2Enabled || data is not { Length: > 0 } || BulkHeaderBytes + data.Length > OverlappedSlotBytes)
            return WriteEp2Async(data, ct);

        ct.ThrowIfCancellationRequested();
        if (!IsOpen)
            throw new InvalidOperationException("Device not open.");

        // _ep2SubmitLock serialises submitters so the slot at _ringTail cannot be claimed twice;
        // _ringLock is held only around ring bookkeeping.
        lock (_ep2SubmitLock)
        {
        while (true)
        {
            lock (_ringLock)
            {
                EnsureRingLocked();
                if (_ringCount < OverlappedDepth)
                    break;
            }

            // With both slots busy, the oldest write is reaped first. If that fails, every queued
            // write is cancelled and the submit throws, since delivery of queued data is then
            // unknown.
            if (!ReapOldest(ReapTimeoutMs, ct))
            {
                lock (_ringLock)
                    CancelAllInFlightLocked();
                throw new TimeoutException(
                    "EP2 queued submission stalled while reclaiming an in-flight write.");
            }
        }

        OvlSlot slot;
        lock (_ringLock)
            slot = _ring[_ringTail];

        var totalLength = BulkHeaderBytes + data.Length;
        Marshal.WriteByte(slot.Buf, 13, 2);
        Marshal.WriteInt32(slot.Buf, 30, BulkHeaderBytes);
        Marshal.WriteInt32(slot.Buf, 34, data.Length);
        Marshal.Copy(data, 0, slot.Buf + BulkHeaderBytes, data.Length);
        // Kept so ReapOldest can check the completed byte count against it.
        slot.PayloadLength = data.Length;
        ResetEvent(slot.HEvent);
        Marshal.StructureToPtr(new OVERLAPPED { hEvent = slot.HEvent }, slot.OvlPtr, false);

        bool ok;
        lock (_ioLock)
        {
            ok = DeviceIoControl(
                _handle,
                0x220024u,
                slot.Buf,
                (uint)totalLength,
                slot.Buf,
                (uint)totalLength,
                out _,
                slot.OvlPtr);
        }
        // Immediate success and ERROR_IO_PENDING both count as queued. Any other error throws
        // before the tail moves, so the next submit reuses the same slot.
        if (!ok)
        {
            var error = Marshal.GetLastWin32Error();
            if (error != 997 /* ERROR_IO_PENDING */)
                throw new System.IO.IOException(
                    $"EP2 queued submission was not accepted (error={error}).");
        }

        lock (_ringLock)
        {
            slot.InFlight = true;
            _ringTail = (_ringTail + 1) % OverlappedDepth;
            _ringCount++;
        }
        return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Returns at once when the ring is disabled. Otherwise it reaps head slots until the ring is
    /// empty, with no caller token, each reap bounded by ReapTimeoutMs.
    /// </summary>
    public void DrainEp2()
    {
        if (!OverlappedEp2Enabled)
            return;

        while (true)
        {
            lock (_ringLock)
            {
                if (_ringCount == 0)
                    return;
            }

            if (!ReapOldest(ReapTimeoutMs, CancellationToken.None))
            {
                lock (_ringLock)
                    CancelAllInFlightLocked();
                throw new TimeoutException("EP2 drain timed out; queued delivery is indeterminate.");
            }
        }
    }

    /// <summary>
    /// Returns true for an empty ring or a successfully completed head, false after timeoutMs or on
    /// a failed completion. Waits in 100 ms
    /// slices, so 5000 ms allows up to 50 slices.
    /// </summary>
    private bool ReapOldest(int timeoutMs, CancellationToken ct)
    {
        OvlSlot s;
        lock (_ringLock)
        {
            if (_ringCount == 0) return true;
            s = _ring[_ringHead];
        }
        int waited = 0;
        bool signaled = false;
        do
        {
            uint wr = WaitForSingleObject(s.HEvent, ReapPollSliceMs);
            if (wr != 258 /* WAIT_TIMEOUT */) { signaled = true; break; }
            // Poll slice timed out — check cancellation once, accumulate the slice,
            // then loop. The total wait is bounded by timeoutMs, honoring the caller contract.
            if (ct.IsCancellationRequested)
            {
                // On cancellation the head IRP is cancelled and waited out before its slot is
                // released.
                try { CancelIoEx(_handle, s.OvlPtr); GetOverlappedResult(_handle, s.OvlPtr, out _, true); }
                catch { }
                lock (_ringLock) { FreeHeadLocked(); }
                throw new OperationCanceledException(ct);
            }
            waited += ReapPollSliceMs;
        } while (waited < timeoutMs);
        if (!signaled)
        {
            // Genuinely stalled past timeoutMs: cancel-reap bounded, then free and report failure.
            try { CancelIoEx(_handle, s.OvlPtr); GetOverlappedResult(_handle, s.OvlPtr, out _, true); } catch { }
            lock (_ringLock) { FreeHeadLocked(); }
            return false;
        }
        bool completed;
        uint actual = 0;
        // The result and payload length are read before FreeHeadLocked, because the slot can be
        // refilled as soon as it is released.
        try { completed = GetOverlappedResult(_handle, s.OvlPtr, out actual, false); } catch { completed = false; }
        var payloadLength = s.PayloadLength;
        lock (_ringLock) { FreeHeadLocked(); }
        if (!completed) return false;
        // A count that does not match the learned convention throws IOException after the slot has
        // already been released.
        EnsureCompleteEp2Write(actual, payloadLength);
        return true;
    }

    /// <summary>
    /// The caller holds _ringLock. Each pending IRP is waited out, then all indexes reset, so the
    /// next submit starts at slot 0.
    /// </summary>
    private void CancelAllInFlightLocked()
    {
        if (!_ringInit) return;
        for (int i = 0; i < OverlappedDepth; i++)
        {
            if (_ring[i] != null && _ring[i].InFlight)
            {
                try { CancelIoEx(_handle, _ring[i].OvlPtr); GetOverlappedResult(_handle, _ring[i].OvlPtr, out _, true); } catch { }
                _ring[i].InFlight = false;
            }
        }
        _ringHead = _ringTail = _ringCount = 0;
    }

    /// <summary>
    /// The caller holds _ringLock; an empty ring is left unchanged.
    /// </summary>
    private void FreeHeadLocked()
    {
        if (_ringCount == 0) return;
        _ring[_ringHead].InFlight = false;
        _ringHead = (_ringHead + 1) % OverlappedDepth;
        _ringCount--;
    }

    /// <summary>
    /// Built on first submit. Buffers are zeroed because submits rewrite only byte 13 and offsets
    /// 30 and 34, so the remaining header bytes stay zero.
    /// </summary>
    private void EnsureRingLocked()
    {
        if (_ringInit) return;
        _ring = new OvlSlot[OverlappedDepth];
        for (int i = 0; i < OverlappedDepth; i++)
        {
            var S = new OvlSlot
            {
                Buf    = Marshal.AllocHGlobal(OverlappedSlotBytes),
                OvlPtr = Marshal.AllocHGlobal(Marshal.SizeOf<OVERLAPPED>()),
                HEvent = CreateEventA(IntPtr.Zero, true, false, null)
            };
            for (int x = 0; x < OverlappedSlotBytes; x++) Marshal.WriteByte(S.Buf, x, 0);
            _ring[i] = S;
        }
        _ringInit = true;
    }

    /// <summary>
    /// Takes _ringLock itself and cancels pending writes before freeing, so no IRP still refers to
    /// the freed memory.
    /// </summary>
    private void FreeRing()
    {
        lock (_ringLock)
        {
            if (!_ringInit) return;
            try { CancelAllInFlightLocked(); } catch { }
            foreach (var s in _ring)
            {
                if (s == null) continue;
                if (s.Buf    != IntPtr.Zero) Marshal.FreeHGlobal(s.Buf);
                if (s.OvlPtr != IntPtr.Zero) Marshal.FreeHGlobal(s.OvlPtr);
                if (s.HEvent != IntPtr.Zero) CloseHandle(s.HEvent);
            }
            _ring = null!; _ringInit = false; _ringCount = _ringTail = _ringHead = 0;
        }
    }

    /// <summary>
    /// A null from BulkTransfer, meaning refused, timed out or failed, becomes an IOException;
    /// cancellation throws OperationCanceledException.
    /// </summary>
    public Task WriteEp6Async(byte[] data, CancellationToken ct = default)
    {
        if (BulkTransfer(6, data, isRead: false, readTimeoutMs: 2000, ct: ct) == null)
            throw new System.IO.IOException($"EP6 write failed ({(data?.Length ?? 0)}B)");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Raises the reset flag so reusable-slot writes abort, then cancels their IRP and every ring
    /// write. It resets the EP2 pipe only if the write lock frees within one second. Errors are
    /// swallowed, and the flag is lowered on every exit.
    /// </summary>
    public void ResetEp2OutPipe()
    {
        if (!IsOpen || _disposeRequested)
            return;
        lock (_syncEp2ResetLock)
        {
            if (!IsOpen || _disposeRequested)
                return;
            _syncEp2ResetRequested = true;
            try
            {
                CancelReusableSyncEp2InFlight();
                lock (_ringLock)
                    CancelAllInFlightLocked();

                var acquired = false;
                try
                {
                    // If a writer holds the lock past 1000 ms, the pipe reset is skipped.
                    if (!Monitor.TryEnter(_syncEp2WriteLock, 1000))
                        return;
                    acquired = true;
                    ResetPipeBounded(2, 90, 750);
                }
                finally
                {
                    if (acquired)
                    {
                        _syncEp2ResetRequested = false;
                        Monitor.Exit(_syncEp2WriteLock);
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                _syncEp2ResetRequested = false;
            }
        }
    }

    /// <summary>
    /// Runs the cold re-arm under _ioLock so no transfer is submitted meanwhile; any exception
    /// reads as false.
    /// </summary>
    public bool ColdReArm()
    {
        if (!IsOpen) return false;
        try { lock (_ioLock) { return TELVIBEXColdWaker.ColdReArm(_handle); } }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Uses endpoint 132, the value the EP4 reads use, with a 750 ms bound; failures are ignored.
    /// </summary>
    public void ResetEp4InPipe()
    {
        if (!IsOpen)
            return;
        try
        {
            ResetPipeBounded(132, 2, 750);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Sends the 5-byte request (endpoint, 0, marker, 0, 0) as an overlapped IOCTL with its own
    /// event and OVERLAPPED, waiting at most timeoutMs (at least 1 ms). A timeout cancels and
    /// drains the request and returns false; the native memory is freed in every case.
    /// </summary>
    private bool ResetPipeBounded(byte endpoint, byte marker, int timeoutMs)
    {
        if (!IsOpen)
            return false;
        var cmd = new byte[] { endpoint, 0x00, marker, 0x00, 0x00 };
        var buf = Marshal.AllocHGlobal(cmd.Length);
        IntPtr evt = IntPtr.Zero;
        IntPtr ovl = IntPtr.Zero;
        bool ok;
        int err;
        bool result;
        try
        {
            Marshal.Copy(cmd, 0, buf, cmd.Length);
            evt = CreateEventA(IntPtr.Zero, true, false, null);
            if (evt == IntPtr.Zero)
                return false;
            var overlapped = new OVERLAPPED { hEvent = evt };
            ovl = Marshal.AllocHGlobal(Marshal.SizeOf<OVERLAPPED>());
            Marshal.StructureToPtr(overlapped, ovl, false);
            lock (_ioLock)
            {
                ok = DeviceIoControl(_handle, 0x220038u, buf, (uint)cmd.Length,
                    buf, (uint)cmd.Length, out _, ovl);
            }
            err = ok ? 0 : Marshal.GetLastWin32Error();
            if (!ok && err != 997 /* ERROR_IO_PENDING */)
                return false;
            if (!ok && WaitForSingleObject(evt, (uint)Math.Max(1, timeoutMs)) != 0)
            {
                try
                {
                    CancelIoEx(_handle, ovl);
                    GetOverlappedResult(_handle, ovl, out _, true);
                }
                catch
                {
                }
                return false;
            }
            result = GetOverlappedResult(_handle, ovl, out _, false);
        }
        finally
        {
            if (ovl != IntPtr.Zero)
                Marshal.FreeHGlobal(ovl);
            if (evt != IntPtr.Zero)
                CloseHandle(evt);
            Marshal.FreeHGlobal(buf);
        }
        return result;
    }

    /// <summary>
    /// Always returns false with value 0; bRequest is not used.
    /// </summary>
    public bool TryVendorReadUInt16(byte bRequest, out ushort value)
    {
        value = 0;
        // 生产链路不再从 EP0 属性/状态 IOCTL 读通道证据；通道真实性只认 EP8/EP4 负载。
        // 保留显式 false，避免上层把缺失当成“已验证”。
        return false;
    }

    /// <summary>
    /// A single 200 ms read. A timeout, failure or empty payload returns 0 rather than throwing,
    /// and at most count bytes are copied.
    /// </summary>
    public Task<int> ReadEp4Async(byte[] buffer, int offset, int count, CancellationToken ct = default)
    {
        var data = BulkTransfer(132, null, isRead: true, readTimeoutMs: 200, maxLen: count, ct: ct);
        if (data == null || data.Length == 0) return Task.FromResult(0);
        var n = Math.Min(data.Length, count);
        Array.Copy(data, 0, buffer, offset, n);
        return Task.FromResult(n);
    }

    public Task<int> ReadEp8Async(byte[] buffer, int offset, int count, CancellationToken ct = default)
    {
        var data = BulkTransfer(136, null, isRead: true, readTimeoutMs: 1000, maxLen: count, ct: ct);
        if (data == null || data.Length == 0) return Task.FromResult(0);
        var n = Math.Min(data.Length, count);
        Array.Copy(data, 0, buffer, offset, n);
        return Task.FromResult(n);
    }

    /// <summary>
    /// Whatever the EP6 write returns, the EP8 read follows. _sequenceLock keeps another paired
    /// call from slipping in between the two.
    /// </summary>
    public Task<int> WriteEp6ReadEp8Async(byte[] writeData, byte[] readBuffer, int readOffset, int readCount, CancellationToken ct = default)
    {
        lock (_sequenceLock)
        {
            BulkTransfer(6, writeData, isRead: false, readTimeoutMs: 500, ct: ct);
            var data = BulkTransfer(136, null, isRead: true, readTimeoutMs: 500, maxLen: readCount, ct: ct);
            if (data == null || data.Length == 0) return Task.FromResult(0);
            var n = Math.Min(data.Length, readCount);
            Array.Copy(data, 0, readBuffer, readOffset, n);
            return Task.FromResult(n);
        }
    }

    /// <summary>
    /// Performs one overlapped transfer in a freshly allocated header-plus-payload buffer, with
    /// per-call event handles freed in finally. Returns null when the IOCTL is refused, times out
    /// or fails, and throws when cancelled. Writes return an empty array; reads return at most
    /// maxLen payload bytes, or an empty array when there is no payload.
    /// </summary>
    private byte[] BulkTransfer(byte endpoint, byte[]? data, bool isRead,
                                int readTimeoutMs, int maxLen = 0, CancellationToken ct = default)
    {
        if (!IsOpen) throw new InvalidOperationException("Device not open.");
        ct.ThrowIfCancellationRequested();
        // For reads, maxLen sets the payload capacity announced at offset 34; for writes it is the
        // data length.
        int dataLen = isRead ? maxLen : (data != null ? data.Length : 0);
        int totalLen = BulkHeaderBytes + dataLen;
        var buf = Marshal.AllocHGlobal(totalLen);

        IntPtr hEvent = IntPtr.Zero, hCancel = IntPtr.Zero, ovlPtr = IntPtr.Zero;
        var cancellationRegistration = default(CancellationTokenRegistration);
        try
        {
            for (int i = 0; i < totalLen; i++) Marshal.WriteByte(buf, i, 0);
            Marshal.WriteByte(buf, 13, endpoint);
            Marshal.WriteInt32(buf, 30, BulkHeaderBytes);
            Marshal.WriteInt32(buf, 34, dataLen);
            if (!isRead && data != null && data.Length > 0)
                Marshal.Copy(data, 0, buf + BulkHeaderBytes, data.Length);

            hEvent = CreateEventA(IntPtr.Zero, true, false, null);
            if (hEvent == IntPtr.Zero) return null!;
            if (ct.CanBeCanceled)
            {
                hCancel = CreateEventA(IntPtr.Zero, true, false, null);
                if (hCancel == IntPtr.Zero) return null!;
                var cancelHandleForCallback = hCancel;
                // The registration only signals hCancel; the thread blocked below does the cancel
                // and reap.
                cancellationRegistration = ct.Register(() =>
                {
                    try { SetEvent(cancelHandleForCallback); } catch { /* teardown races are expected */ }
                });
            }
            var overlapped = new OVERLAPPED { hEvent = hEvent };
            ovlPtr = Marshal.AllocHGlobal(Marshal.SizeOf<OVERLAPPED>());
            Marshal.StructureToPtr(overlapped, ovlPtr, false);

            bool ok;
            int err;
            lock (_ioLock)
            {
                // 单线程设备：所有 IOCTL/IRP/SETUP 串行化，杜绝并发 IRP 干扰与重入窗口。
                ok = DeviceIoControl(
                    _handle,
                    0x220024u,
                    buf,
                    (uint)totalLen,
                    buf,
                    (uint)totalLen,
                    out _,
                    ovlPtr);
            }

            err = ok ? 0 : Marshal.GetLastWin32Error();
            if (!ok && err != 997 /* ERROR_IO_PENDING */)
                return null!;

            if (!ok)
            {
                // 先构建等待句柄数组，再 WaitForMultipleObjects
                uint wr;
                if (hCancel != IntPtr.Zero)
                {
                    IntPtr[] waitHandles = [hEvent, hCancel];
                    wr = WaitForMultipleObjects(2, waitHandles, false, (uint)readTimeoutMs);
                }
                else
                {
                    wr = WaitForSingleObject(hEvent, (uint)readTimeoutMs);
                }

                if (wr == 1) // cancel event (2 个句柄时返回索引1)
                {
                    // Cancelled IRPs are waited out so the finally can free buf and ovlPtr without
                    // the driver still using them.
                    CancelIoEx(_handle, ovlPtr);
                    GetOverlappedResult(_handle, ovlPtr, out _, true);
                    throw new OperationCanceledException(ct);
                }
                else if (wr == 258 /* WAIT_TIMEOUT */) // split timeout 不吞 EP8，由上层 retry
                {
                    CancelIoEx(_handle, ovlPtr);
                    GetOverlappedResult(_handle, ovlPtr, out _, true);
                    return null!;
                }
                else if (wr != 0 /* WAIT_OBJECT_0 */)
                {
                    return null!;
                }
            }

            if (!GetOverlappedResult(_handle, ovlPtr, out var actual, false))
            {
                var gle = Marshal.GetLastWin32Error();
                // Counts consecutive identical GetOverlappedResult errors.
                if (gle == _lastOvlErr)
                    ++_ovlErrRepeat;
                else { _lastOvlErr = gle; _ovlErrRepeat = 1; }
                // ERROR_BUSY adds a 20 ms back-off before the caller sees null.
                if (gle == 170 /* ERROR_BUSY */)
                    Thread.Sleep(20);
                return null!;
            }
            // Only EP2 writes are checked against the learned completion convention; EP6 writes
            // are not.
            if (!isRead && endpoint == 2)
                EnsureCompleteEp2Write(actual, dataLen);
            if (isRead)
            {
                // Example: actual 550 with maxLen 512 returns 512 bytes; actual 38 or less returns
                // an empty array.
                int payload = (int)actual - BulkHeaderBytes;
                if (payload <= 0) return [];
                int take = Math.Min(payload, maxLen);
                var data2 = new byte[take];
                Marshal.Copy(buf + BulkHeaderBytes, data2, 0, take);
                return data2;
            }
            return [];
        }
        finally
        {
            try
            {
                cancellationRegistration.Dispose();
            }
            finally
            {
                if (ovlPtr != IntPtr.Zero) Marshal.FreeHGlobal(ovlPtr);
                if (hEvent != IntPtr.Zero) CloseHandle(hEvent);
                if (hCancel != IntPtr.Zero) CloseHandle(hCancel);
                Marshal.FreeHGlobal(buf);
            }
        }
    }
}
