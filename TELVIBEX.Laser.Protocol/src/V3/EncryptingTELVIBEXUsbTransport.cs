/*
 * Wraps another USB transport so that, once a CRYPTO_ACK has installed a verified native session,
 * outgoing EP2 command frames are transformed in place by V3StreamCipher under a per-frame TX
 * counter, and incoming EP4 status and ACK reports are transformed under their own nonce streams.
 * Each write validates the logical batch, transforms a copy under _txLock, and passes the copy to
 * the inner transport. Only after that call returns does it advance the counter and apply the
 * lifecycle effects of SESSION_OPEN, SESSION_CLOSE, CRYPTO_ACK and ABORT. VerifyAndStage stages a
 * native session handle, which the next committed CRYPTO_ACK outside a session activates. The
 * ABORT paths and Dispose close the active and staged handles. EP6/EP8, listener and pipe-reset
 * calls are forwarded unchanged.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Laser.Protocol.Usb;

namespace TELVIBEX.Laser.Protocol.V3;

/// <summary>
/// Transport wrapper that, once a verified native session is active, transforms
/// EP2 command frames (all but the crypto handshake frames) with the session
/// stream cipher and decrypts EP4 status and ACK reports.
/// </summary>
internal sealed class EncryptingTELVIBEXUsbTransport : IXD2DUsbTransport, IV3CipherSessionControl
{
    /// <summary>Master switch. When false, Wrap returns the inner transport unchanged.</summary>
    public static bool Enabled = true;

    /// <summary>
    /// 168 bytes is 14 frames of 12 bytes and 504 bytes is 14 groups of 36 bytes; a submission of
    /// exactly either length reuses a scratch array instead of allocating a copy.
    /// </summary>
    private const int Full12BytePointBatchBytes = 168;
    private const int Full36BytePointBatchBytes = 504;
    // Serializes frame transformation, the inner write and the counter commit.
    private readonly object _txLock = new();
    /// <summary>
    /// -1 while no BeginPointFrameLayout scope is active, otherwise 1 for the POINT-only layout and
    /// 0 for the POINT/EXT_A/EXT_B layout; it is changed only through Interlocked so that only one
    /// scope can own it at a time.
    /// </summary>
    private int _activePointOnlyMode = -1;
    /// <summary>
    /// Only used inside _txLock, where the scratch array is transformed and the inner write is
    /// awaited before the lock is released, so two submissions never share it at the same time.
    /// </summary>
    private readonly byte[] _fullPointBatchScratch = new byte[Full12BytePointBatchBytes];
    private readonly byte[] _fullLegacyPointBatchScratch = new byte[Full36BytePointBatchBytes];
    private readonly TELVIBEX.Laser.Protocol.Usb.IXD2DUsbTransport _inner;
    /// <summary>
    /// Guards the session handles and the RX nonce state. TX code takes it inside _txLock
    /// (activation, reset, staged-handle checks), and no shown path takes _txLock while holding it.
    /// </summary>
    private readonly object _rxCipherLock = new();
    // Volatile because managed complete/abandon and transport Dispose can run
    // while another thread is submitting or receiving EP2/EP4.
    private volatile bool _cipherActive;
    /// <summary>
    /// _sessionActive follows committed SESSION_OPEN and SESSION_CLOSE frames;
    /// _abortConfirmationPending is set by WriteAbortForConfirmationAsync and cleared by
    /// CompleteAbortConfirmation or a reset.
    /// </summary>
    private volatile bool _sessionActive;
    private volatile bool _abortConfirmationPending;
    /// <summary>
    /// Native session handle passed to every TransformFrame call; 0 means no session is installed.
    /// </summary>
    private ulong _sessionId;
    /// <summary>
    /// Verified handle waiting for the next committed CRYPTO_ACK; 0 means nothing is staged.
    /// </summary>
    private ulong _pendingSessionId;
    private ulong _txCounter;       // per-frame CTR block counter (EP2) - TX under _txLock
    // EP4 status reports carry their own nonce; guarded by _rxCipherLock.
    private bool _statusInit;       // first status frame seen this session
    private ulong _statusNonce;     // last status nonce
    // Dedicated ACK nonce stream (EP4 0x80/0x81), independent of _txCounter
    // and _statusNonce.
    private ulong _ackExpect;

    /// <summary>
    /// With Enabled false the caller gets the inner transport itself, so there is no EP2 validation
    /// and no cipher handling at all.
    /// </summary>
    public static TELVIBEX.Laser.Protocol.Usb.IXD2DUsbTransport Wrap(
        TELVIBEX.Laser.Protocol.Usb.IXD2DUsbTransport inner)
        => Enabled ? new EncryptingTELVIBEXUsbTransport(inner) : inner;

    public EncryptingTELVIBEXUsbTransport(TELVIBEX.Laser.Protocol.Usb.IXD2DUsbTransport inner)
        => _inner = inner ?? throw new ArgumentNullException(nameof(inner));

    /// <summary>
    /// The CompareExchange succeeds only while the field is -1, so a second claim made while a
    /// scope is held throws. While the scope lives, EP2 validation checks each batch against this
    /// mode; disposing the scope releases the claim.
    /// </summary>
    internal IDisposable BeginPointFrameLayout(bool pointOnlyMode)
    {
        int requested = pointOnlyMode ? 1 : 0;
        if (Interlocked.CompareExchange(ref _activePointOnlyMode, requested, -1) != -1)
            throw new InvalidOperationException(
                "A V3 executor already owns the encrypted point-frame layout.");
        return new PointFrameLayoutScope(this, requested);
    }

    /// <summary>
    /// Falls back to the static V3Protocol.PointOnlyMode when no layout scope is active.
    /// </summary>
    private bool CurrentPointOnlyMode
    {
        get
        {
            int active = Volatile.Read(ref _activePointOnlyMode);
            return active >= 0 ? active != 0 : TELVIBEX.Laser.Protocol.V3.V3Protocol.PointOnlyMode;
        }
    }

    /// <summary>
    /// Dispose acts at most once: Interlocked.Exchange clears _owner so a repeat does nothing, and
    /// the field is reset to -1 only if it still holds this scope's mode.
    /// </summary>
    private sealed class PointFrameLayoutScope : IDisposable
    {
        private EncryptingTELVIBEXUsbTransport? _owner;
        private readonly int _mode;

        internal PointFrameLayoutScope(EncryptingTELVIBEXUsbTransport owner, int mode)
        {
            _owner = owner;
            _mode = mode;
        }

        public void Dispose()
        {
            var owner = Interlocked.Exchange(ref _owner, null);
            if (owner != null)
                Interlocked.CompareExchange(ref owner._activePointOnlyMode, -1, _mode);
        }
    }

    internal static void ValidateEp2FrameBatch(byte[] data) =>
        ValidateEp2FrameBatch(data, expectedPointOnlyMode: null);

    /// <summary>
    /// The length must be a whole number of 12-byte frames, and every frame needs SOF 0x03 and a
    /// known command. Point data (POINT, EXT_A, EXT_B) may not share a batch with other commands,
    /// and any batch containing EXT_A or EXT_B must consist of complete POINT/EXT_A/EXT_B triples.
    /// A null mode skips only the two mode checks.
    /// </summary>
    internal static void ValidateEp2FrameBatch(byte[] data, bool? expectedPointOnlyMode)
    {
        if (data is null)
            throw new ArgumentNullException(nameof(data));

        // An empty EP2 body carries no command frame.
        if (data.Length == 0)
            return;
        if (data.Length % FrameSize != 0)
            throw new InvalidDataException(
                $"V3 EP2 batch length {data.Length} is not aligned to {FrameSize}-byte frames.");

        int frameCount = data.Length / FrameSize;
        bool hasPoint = false, hasPayload = false, hasOther = false;
        for (int frame = 0; frame < frameCount; frame++)
        {
            int offset = frame * FrameSize;
            if (data[offset] != ControlSof)
                throw new InvalidDataException(
                    $"V3 EP2 frame #{frame} has invalid SOF 0x{data[offset]:X2}; expected 0x{ControlSof:X2}.");
            byte command = data[offset + 1];
            if (!IsKnownEp2Command(command))
                throw new InvalidDataException(
                    $"V3 EP2 frame #{frame} has unknown command 0x{command:X2}.");
            if (command == PointFrameCommand)
                hasPoint = true;
            else if (command == ExtendedAFrameCommand ||
                     command == ExtendedBFrameCommand)
                hasPayload = true;
            else
                hasOther = true;
        }

        // Example: POINT followed by SESSION_OPEN (0x20) sets both hasPoint and hasOther and
        // throws here.
        if (((hasPoint | hasPayload) && hasOther))
            throw new InvalidDataException(
                "V3 EP2 point data and control commands must not share one physical write batch.");

        if (hasPoint | hasPayload)
        {
            // POINT-only sessions forbid EXT frames; compatibility sessions reject a point batch
            // made only of bare POINT frames.
            if (expectedPointOnlyMode == true && hasPayload)
                throw new InvalidDataException(
                    "V3 EP2 POINT-only session must not contain EXT_A or EXT_B frames.");
            if (expectedPointOnlyMode == false && !hasPayload)
                throw new InvalidDataException(
                    "V3 EP2 compatibility session requires complete POINT/EXT_A/EXT_B triples; a POINT-only prefix is not a complete logical point.");
        }

        if (!hasPayload)
            return;

        // Example: 36 bytes of POINT, EXT_A, EXT_B pass; 24 bytes of POINT, EXT_A fail this count
        // check; 36 bytes of EXT_A, POINT, EXT_B pass the count check but fail the order loop
        // below.
        if (!hasPoint || frameCount % 3 != 0)
            throw new InvalidDataException(
                "V3 EP2 compatibility point stream must contain complete POINT/EXT_A/EXT_B triples.");

        for (int frame = 0; frame < frameCount; frame += 3)
        {
            byte pointCommand = data[frame * FrameSize + 1];
            byte extACommand = data[(frame + 1) * FrameSize + 1];
            byte extBCommand = data[(frame + 2) * FrameSize + 1];
            if (pointCommand != PointFrameCommand ||
                extACommand != ExtendedAFrameCommand ||
                extBCommand != ExtendedBFrameCommand)
                throw new InvalidDataException(
                    $"V3 EP2 compatibility point stream is out of order at frame #{frame}; expected POINT/EXT_A/EXT_B.");
        }
    }

    /// <summary>
    /// Accepts 0x01, 0x02, 0x10 to 0x12, 0x20 to 0x24, 0x30, 0x31 and the crypto range 0xF0 to
    /// 0xF4; a single other command rejects the whole batch.
    /// </summary>
    private static bool IsKnownEp2Command(byte command)
    {
        return command == 0x01 ||
               command == 0x02 ||
               command == PointFrameCommand ||
               command == ExtendedAFrameCommand ||
               command == ExtendedBFrameCommand ||
               (command >= SessionOpenCommand && command <= AbortCommand) ||
               command == 0x30 ||
               command == 0x31 ||
               (command >= CryptoFirstCommand &&
                command <= CryptoAckCommand);
    }

    // Surface diagnostic logging at host submit time. FPGA has no soft counters, so this
    // log is the only local evidence available when a batch never reaches EP2.
    private void ValidateEp2FrameBatchOrLog(byte[] data, string stage)
    {
        try
        {
            ValidateEp2FrameBatch(data, CurrentPointOnlyMode);
        }
        catch (Exception ex)
        {
            TELVIBEX.Core.Diagnostics.HardwareRuntimeLog.Write(
                "V3.Ep2FrameRejected",
                "Host rejected an invalid EP2 frame batch before USB submission.",
                new System.Collections.Generic.Dictionary<string, object>
                {
                    ["stage"] = stage,
                    ["length"] = data?.Length ?? -1,
                },
                ex);
            // Rethrown unchanged after logging, so the caller fails before the inner write for
            // this stage.
            throw;
        }
    }

    /// <summary>
    /// Runs synchronously: under _txLock it transforms a copy and waits for the inner write, so
    /// errors are thrown from this call and the returned task is already complete. The caller's
    /// array is never modified.
    /// </summary>
    public Task WriteEp2Async(byte[] data, CancellationToken ct = default)
    {
        ValidateEp2FrameBatchOrLog(data, "logical-write");
        // An empty batch skips the lock, the transformation and the counter.
        if (data.Length == 0)
            return _inner.WriteEp2Async(data, ct);

        // Transform a copy of the package and commit counter/cipher state only
        // after the inner write has completed.
        lock (_txLock)
        {
            // Only multi-frame packages are split; a lone lifecycle frame takes the batch path
            // below, whose commit after the write has the same effect.
            if (data.Length > FrameSize && ContainsLifecycleFrame(data))
            {
                // A package holding a lifecycle frame is written one frame at a
                // time, each committed after its own write, so the cipher state
                // follows every transition in order.
                for (int frameOffset = 0; frameOffset < data.Length; frameOffset += FrameSize)
                {
                    var physicalFrame = new byte[FrameSize];
                    Buffer.BlockCopy(data, frameOffset, physicalFrame, 0, FrameSize);
                    var encryptedFrame = (byte[])physicalFrame.Clone();
                    // Uses the live _txCounter, which the previous frame's commit may have
                    // advanced or reset. Example: with a session staged, CRYPTO_ACK then
                    // SESSION_OPEN sends the ACK untransformed; its commit activates the cipher,
                    // so SESSION_OPEN is transformed with counter 0 and _txCounter ends at 1.
                    bool wasEncrypted = PrepareTxFrame(encryptedFrame, 0, _txCounter);
                    ValidateEp2FrameBatchOrLog(encryptedFrame, "encrypted-lifecycle-write");
                    _inner.WriteEp2Async(encryptedFrame, ct).GetAwaiter().GetResult();
                    // The commit reads the untransformed copy, so lifecycle commands are
                    // recognised even when the bytes sent were transformed.
                    CommitSubmittedFrames(physicalFrame, wasEncrypted ? 1 : 0);
                }
                return Task.CompletedTask;
            }

            // Counters are assigned on a local variable, and only frames that PrepareTxFrame
            // transforms consume one. _txCounter moves only in the commit after the inner write
            // returns, so a write that throws leaves it unchanged. Example: with _txCounter 5,
            // three transformed frames use 5, 6 and 7, and the commit leaves 8.
            byte[] encrypted = CopyLogicalFramesForLockedSubmission(data);
            int logicalFrames = encrypted.Length / FrameSize;
            int encryptedFrames = 0;
            ulong counter = _txCounter;
            for (int frame = 0; frame < logicalFrames; frame++)
            {
                if (PrepareTxFrame(encrypted, frame * FrameSize, counter))
                {
                    encryptedFrames++;
                    counter++;
                }
            }

            ValidateEp2FrameBatchOrLog(encrypted, "encrypted-write");
            _inner.WriteEp2Async(encrypted, ct).GetAwaiter().GetResult();
            CommitSubmittedFrames(data, encryptedFrames);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Transforms the same way as WriteEp2Async but hands the batch to the inner SubmitEp2Async.
    /// Any lifecycle frame, even a lone one, reroutes the whole package through WriteEp2Async.
    /// </summary>
    public Task SubmitEp2Async(byte[] data, CancellationToken ct = default)
    {
        ValidateEp2FrameBatchOrLog(data, "logical-submit");
        if (data.Length == 0)
            return _inner.SubmitEp2Async(data, ct);
        // Packages with lifecycle frames go through the write path; all other
        // packages are transformed frame by frame and submitted as one batch.
        if (ContainsLifecycleFrame(data))
            return WriteEp2Async(data, ct);

        lock (_txLock)
        {
            byte[] encrypted = CopyLogicalFramesForLockedSubmission(data);
            int logicalFrames = encrypted.Length / FrameSize;
            int encryptedFrames = 0;
            ulong counter = _txCounter;
            for (int frame = 0; frame < logicalFrames; frame++)
            {
                if (PrepareTxFrame(encrypted, frame * FrameSize, counter))
                {
                    encryptedFrames++;
                    counter++;
                }
            }

            ValidateEp2FrameBatchOrLog(encrypted, "encrypted-submit");
            _inner.SubmitEp2Async(encrypted, ct).GetAwaiter().GetResult();
            CommitSubmittedFrames(data, encryptedFrames);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Purge already queued EP2 work in the inner transport. It does not send
    /// any protocol frame.
    /// </summary>
    public void DrainEp2() => _inner.DrainEp2();

    /// <summary>
    /// The returned array is transformed in place by the caller. A scratch array stays valid only
    /// until the next submission under _txLock.
    /// </summary>
    private byte[] CopyLogicalFramesForLockedSubmission(byte[] data)
    {
        // Full point batches reuse scratch buffers so that each batch does not
        // allocate a copy. Every other EP2 package gets an exact-length copy.
        if (data.Length == Full12BytePointBatchBytes)
        {
            Buffer.BlockCopy(data, 0, _fullPointBatchScratch, 0, Full12BytePointBatchBytes);
            return _fullPointBatchScratch;
        }
        if (data.Length == Full36BytePointBatchBytes)
        {
            Buffer.BlockCopy(data, 0, _fullLegacyPointBatchScratch, 0, Full36BytePointBatchBytes);
            return _fullLegacyPointBatchScratch;
        }
        return (byte[])data.Clone();
    }

    /// <summary>
    /// Every EP2 frame and every EP4 report handled here is 12 bytes, with the SOF in byte 0 and
    /// the command in byte 1.
    /// </summary>
    private const int FrameSize = 12;
    private const int StatusFrameBytes = 12;
    private const byte ControlSof = 0x03;
    private const byte AckSof = 0x04;
    private const byte StatusSof = 0x5A;
    private const byte PointFrameCommand = 0x10;
    private const byte ExtendedAFrameCommand = 0x11;
    private const byte ExtendedBFrameCommand = 0x12;
    private const byte SessionOpenCommand = 0x20;
    private const byte SessionCloseCommand = 0x21;
    private const byte AbortCommand = 0x24;
    private const byte ChallengeCommand = 0x02;
    private const byte CryptoFirstCommand = 0xF0;
    private const byte CryptoAckCommand = 0xF4;

    /// <summary>
    /// Transforms one frame in place with (_sessionId, counter) and returns whether it did; callers
    /// count the true results to know how many counter values were used. Frames pass unchanged
    /// while the cipher is inactive. A CRYPTO_ACK with neither an open session nor a staged handle
    /// throws before that frame is written.
    /// </summary>
    private bool PrepareTxFrame(byte[] buf, int off, ulong counter)
    {
        byte sof = buf[off];
        byte cmd = buf[off + 1];
        // Crypto handshake frames (0xF0..0xF4) are never transformed.
        bool isAuthOrSessionFrame = sof == ControlSof &&
            cmd >= CryptoFirstCommand && cmd <= CryptoAckCommand;
        if (sof == ControlSof && cmd == CryptoAckCommand && !_sessionActive && !HasStagedSession())
            throw new InvalidOperationException(
                "V3 CRYPTO_ACK rejected because no verified native session is staged.");
        if (_cipherActive && !isAuthOrSessionFrame)
        {
            V3StreamCipher.TransformFrame(_sessionId, counter, buf, off);
            return true;
        }
        return false;
    }

    /// <summary>
    /// First adds the transformed count to _txCounter, then applies frame effects in order:
    /// SESSION_OPEN and SESSION_CLOSE set _sessionActive, a CRYPTO_ACK outside a session activates
    /// the staged handle, and ABORT resets everything. Activation or abort therefore leaves
    /// _txCounter at 0. A CRYPTO_ACK inside a session changes nothing.
    /// </summary>
    private void CommitSubmittedFrames(byte[] logicalFrames, int encryptedFrames)
    {
        _txCounter += (ulong)encryptedFrames;
        int logicalFrameCount = logicalFrames.Length / FrameSize;
        for (int frame = 0; frame < logicalFrameCount; frame++)
        {
            int offset = frame * FrameSize;
            if (logicalFrames[offset] != ControlSof)
                continue;
            byte command = logicalFrames[offset + 1];
            switch (command)
            {
                case SessionOpenCommand:
                    _sessionActive = true;
                    continue;
                case SessionCloseCommand:
                    _sessionActive = false;
                    continue;
                case CryptoAckCommand when !_sessionActive:
                    // The first CRYPTO_ACK outside a session installs the
                    // staged session key.
                    Activate();
                    continue;
                case AbortCommand:
                    ResetCipherStateLocked();
                    break;
            }
        }
    }

    /// <summary>
    /// Promotes the staged handle and restarts the TX, status and ACK nonce streams at zero before
    /// setting _cipherActive, all inside _rxCipherLock so that an EP4 read sees either the old
    /// state or the new one. The replaced handle, if any, is closed. Throws if nothing is staged.
    /// </summary>
    private void Activate()
    {
        lock (_rxCipherLock)
        {
            ulong staged = _pendingSessionId;
            if (staged == 0)
                throw new InvalidOperationException(
                    "V3 CRYPTO_ACK committed without a verified staged session.");
            ulong previous = _sessionId;
            _pendingSessionId = 0;
            _sessionId = staged;
            _txCounter = 0;
            _statusInit = false;
            _statusNonce = 0;
            _ackExpect = 0;
            _cipherActive = true;
            if (previous != 0) V3Crypto.CloseSession(previous);
        }
    }

    /// <summary>
    /// Outside a session the native finish also opens a session handle, which is staged here for
    /// the next CRYPTO_ACK and closes any handle it replaces. Inside a session it only verifies and
    /// stages nothing. On failure, a returned handle and any previously staged handle are both
    /// closed.
    /// </summary>
    public V3Crypto.VerificationResult VerifyAndStage(
        V3Crypto.ChallengeLease challenge,
        uint[] fpgaResponse)
    {
        // Only a response received outside a session opens a native session
        // to stage.
        bool initialCryptoSetup = !_sessionActive;
        var result = V3Crypto.FinishChallenge(
            challenge,
            fpgaResponse,
            openSession: initialCryptoSetup,
            out ulong sessionHandle);
        if (result != V3Crypto.VerificationResult.Ok)
        {
            if (sessionHandle != 0) V3Crypto.CloseSession(sessionHandle);
            CancelStagedSession();
            return result;
        }
        if (!initialCryptoSetup)
            return result;

        lock (_rxCipherLock)
        {
            ulong superseded = _pendingSessionId;
            _pendingSessionId = sessionHandle;
            if (superseded != 0) V3Crypto.CloseSession(superseded);
        }
        return result;
    }

    /// <summary>
    /// V3Crypto.CloseSession ignores handle 0, so calling this with nothing staged changes nothing.
    /// </summary>
    public void CancelStagedSession()
    {
        lock (_rxCipherLock)
        {
            ulong staged = _pendingSessionId;
            _pendingSessionId = 0;
            V3Crypto.CloseSession(staged);
        }
    }

    private bool HasStagedSession()
    {
        lock (_rxCipherLock)
        {
            return _pendingSessionId != 0;
        }
    }

    /// <summary>
    /// Called only from Dispose. It closes both handles but leaves _cipherActive and the counters
    /// as they are; DecryptRxFrame then passes reports through because _sessionId is 0.
    /// </summary>
    private void CloseSession()
    {
        lock (_rxCipherLock)
        {
            ulong active = _sessionId, staged = _pendingSessionId;
            _sessionId = 0; _pendingSessionId = 0;
            V3Crypto.CloseSession(active);
            V3Crypto.CloseSession(staged);
        }
    }

    /// <summary>
    /// Called by every ABORT path. It clears the session, cipher and pending-abort flags and all
    /// three nonce streams, and closes both native handles, all under _rxCipherLock.
    /// </summary>
    private void ResetCipherStateLocked()
    {
        lock (_rxCipherLock)
        {
            _sessionActive = false;
            _cipherActive = false;
            _abortConfirmationPending = false;
            _txCounter = 0;
            _statusInit = false;
            _statusNonce = 0;
            _ackExpect = 0;
            ulong active = _sessionId, staged = _pendingSessionId;
            _sessionId = 0; _pendingSessionId = 0;
            V3Crypto.CloseSession(active);
            V3Crypto.CloseSession(staged);
        }
    }

    /// <summary>
    /// True from CRYPTO_ACK activation until an abort reset; Dispose does not clear it.
    /// </summary>
    internal bool IsCipherSynchronized => _cipherActive;
    internal bool IsCipherActiveForTest => IsCipherSynchronized;
    internal bool IsSessionActiveForTest => _sessionActive;
    internal bool IsAbortConfirmationPendingForTest => _abortConfirmationPending;

    /// <summary>
    /// Read under _txLock so the value is always a committed one, never one from the middle of a
    /// submission.
    /// </summary>
    internal ulong TxCounterForTest
    {
        get
        {
            lock (_txLock)
            {
                return _txCounter;
            }
        }
    }

    /// <summary>
    /// Writes the plaintext ABORT directly, bypassing PrepareTxFrame and the commit, so the session
    /// and counters stay until CompleteAbortConfirmation decides. Until then, EP4 status reports
    /// with bit0 clear are left untransformed.
    /// </summary>
    internal Task WriteAbortForConfirmationAsync(byte[] abortFrame, CancellationToken ct = default)
    {
        ValidatePlainAbortFrame(abortFrame, nameof(abortFrame));
        lock (_txLock)
        {
            _inner.WriteEp2Async((byte[])abortFrame.Clone(), ct).GetAwaiter().GetResult();
            _abortConfirmationPending = true;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Does nothing unless a confirmation ABORT is pending. Confirmed resets everything the way a
    /// committed ABORT does; unconfirmed only clears the pending flag and keeps the session.
    /// </summary>
    internal void CompleteAbortConfirmation(bool confirmed)
    {
        lock (_txLock)
        {
            if (!_abortConfirmationPending)
                return;

            if (confirmed)
            {
                ResetCipherStateLocked();
                return;
            }

            _abortConfirmationPending = false;
        }
    }

    /// <summary>
    /// Unlike the confirmation variant, the cipher state is reset as soon as the plaintext ABORT
    /// write returns.
    /// </summary>
    internal Task WritePlainAbortForRecoveryAsync(byte[] abortFrame, CancellationToken ct = default)
    {
        ValidatePlainAbortFrame(abortFrame, nameof(abortFrame));
        lock (_txLock)
        {
            // A protocol frame cannot be ABORT and cipher-transformed at the same time.
            _inner.WriteEp2Async((byte[])abortFrame.Clone(), ct).GetAwaiter().GetResult();
            ResetCipherStateLocked();
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Accepts exactly 12 bytes: SOF 0x03, command 0x24, then ten zero bytes.
    /// </summary>
    private static void ValidatePlainAbortFrame(byte[] abortFrame, string paramName)
    {
        if (abortFrame == null || abortFrame.Length != FrameSize ||
            abortFrame[0] != ControlSof || abortFrame[1] != AbortCommand)
            throw new ArgumentException("Expected exactly one V3 ABORT recovery frame.", paramName);
        for (int i = 2; i < abortFrame.Length; i++)
            if (abortFrame[i] != 0)
                throw new ArgumentException("The V3 ABORT recovery payload must be all zero.", paramName);
    }

    /// <summary>
    /// A trailing partial frame is ignored, and null or anything shorter than one frame returns
    /// false.
    /// </summary>
    private static bool ContainsLifecycleFrame(byte[] data)
    {
        if (data == null || data.Length < FrameSize)
            return false;
        int frames = data.Length / FrameSize;
        for (int frame = 0; frame < frames; frame++)
        {
            int offset = frame * FrameSize;
            if (data[offset] == ControlSof &&
                (data[offset + 1] == CryptoAckCommand ||
                 data[offset + 1] == SessionOpenCommand ||
                 data[offset + 1] == SessionCloseCommand ||
                 data[offset + 1] == AbortCommand))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Reads synchronously and transforms in place only the first 12 bytes at offset, and only when
    /// at least that many arrived; shorter reads are returned as received.
    /// </summary>
    public Task<int> ReadEp4Async(byte[] buffer, int offset, int count, CancellationToken ct = default)
    {
        var act = _inner.ReadEp4Async(buffer, offset, count, ct).GetAwaiter().GetResult();
        if (act >= StatusFrameBytes)
            DecryptRxFrame(buffer, offset);
        return Task.FromResult(act);
    }

    private void DecryptRxFrame(byte[] buf, int off)
    {
        // Reports received before the cipher is installed pass through unchanged.
        lock (_rxCipherLock)
        {
            if (!_cipherActive || _sessionId == 0) return;
            byte sof = buf[off];
            // EP4 status (SOF 0x5A). While an abort confirmation is pending, a
            // report with bit0 clear stays plaintext.
            if (sof == StatusSof)
            {
                if (_abortConfirmationPending && (buf[off + 2] & 0x01) == 0)
                    return;
                if ((buf[off + 2] & 0x08) == 0)
                    return;  // no valid session nonce yet
                byte wire = buf[off + 1];
                // The first report takes byte 1 as the nonce; later reports add the forward
                // distance. Example: last nonce 0x1FE and wire 0x03 give (0x03 - 0xFE) & 0xFF = 5,
                // so the nonce becomes 0x203.
                if (!_statusInit) { _statusNonce = wire; _statusInit = true; }
                else
                    // Low-byte distance 0..255 from the last nonce.
                    _statusNonce += (ulong)((byte)((wire - (byte)_statusNonce) & 0xFF));
                V3StreamCipher.TransformFrame(_sessionId, _statusNonce, buf, off);
                return;
            }
            if (sof == AckSof)
            {
                byte command = buf[off + 1];
                if (IsAckLaneCommand(command))
                {
                    // Byte 3 carries the ACK sequence used to rebuild the nonce.
                    byte sequence = buf[off + 3];
                    ulong nonce = ReconstructAckNonce(ref _ackExpect, sequence);
                    V3StreamCipher.TransformFrame(_sessionId, nonce, buf, off);
                    return;
                }
                // Other ACK commands are left as received.
                if (command == ChallengeCommand)
                {
                    // Challenge replies use nonce zero.
                    V3StreamCipher.TransformFrame(_sessionId, 0, buf, off);
                }
            }
        }
    }

    /// <summary>
    /// Sequential reconstruction of the ACK nonce from its low-byte sequence.
    /// Forward skips are allowed.
    /// </summary>
    internal static ulong ReconstructAckNonce(ref ulong expected, byte sequence)
    {
        // Example: expected 0x100 and sequence 0x02 give distance 2, nonce 0x102 and expected
        // 0x103. The same sequence 0x02 arriving again gives distance 255 and nonce 0x202.
        ulong distance = (byte)((sequence - (byte)expected) & 0xFF);
        ulong nonce = expected + distance;
        expected = nonce + 1;
        return nonce;
    }

    /// <summary>
    /// ACK lane commands 0x80 and 0x81 carry a body encrypted under the ACK nonce.
    /// </summary>
    internal static bool IsAckLaneCommand(byte command) =>
        command == 0x80 || command == 0x81;

    /// <summary>
    /// The remaining members forward to the inner transport without any cipher handling.
    /// </summary>
    public bool IsOpen => _inner.IsOpen;
    public Task<bool> OpenAsync(string devicePath, CancellationToken ct = default) =>
        _inner.OpenAsync(devicePath, ct);
    public Task WriteEp6Async(byte[] data, CancellationToken ct = default) =>
        _inner.WriteEp6Async(data, ct);
    public Task<int> ReadEp8Async(byte[] buffer, int offset, int count, CancellationToken ct = default) =>
        _inner.ReadEp8Async(buffer, offset, count, ct);
    public Task<int> WriteEp6ReadEp8Async(
        byte[] writeData, byte[] readBuffer, int readOffset, int readCount, CancellationToken ct = default) =>
        _inner.WriteEp6ReadEp8Async(writeData, readBuffer, readOffset, readCount, ct);
    /// <summary>
    /// Handlers attach to the inner transport's event, so frames raised there do not go through
    /// DecryptRxFrame.
    /// </summary>
    public event Action<byte[]>? Ep4FrameReceived
    {
        add => _inner.Ep4FrameReceived += value;
        remove => _inner.Ep4FrameReceived -= value;
    }
    public void StartEp4Listener() => _inner.StartEp4Listener();
    public void StopEp4Listener() => _inner.StopEp4Listener();
    public void ResetEp2OutPipe() => _inner.ResetEp2OutPipe();
    public bool ColdReArm() => _inner.ColdReArm();
    public void ResetEp4InPipe() => _inner.ResetEp4InPipe();
    public bool TryVendorReadUInt16(byte bRequest, out ushort value) =>
        _inner.TryVendorReadUInt16(bRequest, out value);

    /// <summary>
    /// The native handles are closed before the inner transport is disposed.
    /// </summary>
    public void Dispose()
    {
        CloseSession();
        _inner.Dispose();
    }
}
