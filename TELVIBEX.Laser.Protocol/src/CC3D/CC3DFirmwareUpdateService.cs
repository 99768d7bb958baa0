/*
 * Runs a signed firmware update of one CC3D controller identified by an exact USB device path,
 * from request checks through to verifying what runs afterwards. UpdateAsync drives the sequence:
 * it checks the request, the package signature and the operation lease, and takes a cross-process
 * device lock. It then opens the transport, identifies the runtime, hands main firmware off to
 * Boot, runs the SDU1 prepare and calls TransferPackageAsync. Finally it checks the running
 * version and authentication, with an optional ICAP restart and re-open. Each stage goes through a
 * local Publish callback that appends to the audit manifest and reports progress, and the manifest
 * is saved at checkpoints and on failure. Most exchanges use WriteReadAsync (EP2 write,
 * size-bounded EP6 read), and DrainLateResponsesAsync discards stale EP6 replies so later replies
 * stay matched to their requests.
 */
namespace TELVIBEX.Laser.Protocol.CC3D;

using System.Diagnostics;

using TELVIBEX.Common;
using TELVIBEX.Laser.Protocol.SOLROVIA;

/// <summary>
/// Implements the signed CC3D <c>UFW2</c>/<c>SDU1</c> update protocol:
/// identity → bootloader handoff → SD prepare/select → committed data →
/// finalize → optional ICAP restart → same-path re-enumeration →
/// version + authentication verification.  No 04B4:2012 bridge opcode is
/// used for formal update.
///
/// The update cannot report success unless the complete UFW2 validation,
/// trusted signature, SDU1, and every selected runtime verification gate
/// succeeds.
/// </summary>
internal sealed partial class CC3DFirmwareUpdateService : IDisposable
{
    /// <summary>
    /// Per-read timeouts in milliseconds. IdentityTimeoutMs also bounds the version, authentication
    /// and cold-restart replies. PrepareTimeoutMs is instead one total deadline shared by every
    /// SDU1 progress packet, and RuntimeVerificationTimeoutMs is the whole wait for main firmware
    /// to answer.
    /// </summary>
    private const int IdentityTimeoutMs = 2000;
    private const int EnterBootTimeoutMs = 2000;
    private const int PrepareTimeoutMs = 120_000;
    private const int StreamAckTimeoutMs = 2000;
    private const int CommitTimeoutMs = 120_000;
    private const int RuntimeVerificationTimeoutMs = 15_000;

    /// <summary>
    /// Called once for the first open, and again for each re-open attempt after an ICAP restart.
    /// </summary>
    private readonly Func<ICC3DUsbTransport> _transportFactory;
    /// <summary>
    /// Every pause in this class goes through this delegate, so injected delays also replace the
    /// handoff, polling and back-off waits.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delayAsync;
    private readonly Func<DateTimeOffset> _utcNow;
    /// <summary>
    /// Gives the PrepareAsync deadline in elapsed milliseconds; only differences are used, so the
    /// clock's origin does not matter.
    /// </summary>
    private readonly Func<long> _monotonicMilliseconds;

    /// <summary>
    /// Set to 1 by Dispose; UpdateAsync checks it only on entry.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Read through IsCommitCritical with Volatile so other threads see the latest value; the
    /// finally block of UpdateAsync clears it to 0 on every exit path.
    /// </summary>
    private int _commitCritical;

    /// <summary>
    /// Forwards a null monotonic clock so the Stopwatch-based default is used.
    /// </summary>
    internal CC3DFirmwareUpdateService(
        Func<ICC3DUsbTransport>? transportFactory = null,
        Func<TimeSpan, CancellationToken, Task>? delayAsync = null,
        Func<DateTimeOffset>? utcNow = null)
        : this(transportFactory, delayAsync, utcNow, null)
    {
    }

    internal CC3DFirmwareUpdateService(
        Func<ICC3DUsbTransport>? transportFactory,
        Func<TimeSpan, CancellationToken, Task>? delayAsync,
        Func<DateTimeOffset>? utcNow,
        Func<long>? monotonicMilliseconds)
    {
        // A null factory falls back to a new bridge transport for each call, so every open gets
        // its own instance.
        _transportFactory = transportFactory ?? (() => new CC3DFirmwareBridgeUsbTransport(null));
        _delayAsync = delayAsync ?? ((delay, token) => Task.Delay(delay, token));
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        // The Stopwatch starts when the service is built and is captured by the default clock
        // lambda, so all prepare timings share one monotonic source.
        var monotonicClock = Stopwatch.StartNew();
        _monotonicMilliseconds = monotonicMilliseconds ?? (() =>
            monotonicClock.ElapsedMilliseconds);
    }

    internal bool IsCommitCritical => Volatile.Read(ref _commitCritical) != 0;

    /// <summary>
    /// Returns a success result only after signature, lease, lock, Boot handoff, SDU1 prepare,
    /// transfer and runtime verification have all passed. Any exception marks the manifest FAILED
    /// with the stage current at that moment, saves it and rethrows. If the save also fails, both
    /// errors are thrown together in an AggregateException.
    /// </summary>
    internal async Task<CC3DFirmwareUpdateResult> UpdateAsync(
        CC3DFirmwareUpdateRequest request,
        IProgress<CC3DFirmwareUpdateProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        ValidateRequest(request);

        CancellationToken capabilityToken;
        // The lease must grant both Motion and Laser at once; the token it yields is linked below,
        // so a revoked lease cancels every later awaited step.
        if (!LaserOperationLaunchGate.TryAuthorizeCurrentLease(
                request.OperationLease,
                LaserOperationCapability.Motion | LaserOperationCapability.Laser,
                out capabilityToken))
        {
            throw new UnauthorizedAccessException(
                "CC3D firmware update requires the current capability-bound firmware lease.");
        }

        using var link = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, capabilityToken);
        var token = link.Token;
        var startedAt = _utcNow();
        // The manifest exists before any USB access, so even a signature failure leaves an audit
        // record with package identity and request settings.
        var manifest = CreateManifest(request, startedAt);
        var audit = new CC3DFirmwareUpdateAuditWriter(
            request.ManifestDirectory,
            startedAt,
            request.Package.Sha256);

        // Each Publish call overwrites this, so the catch block can report the stage that was
        // running when the exception was raised.
        CC3DFirmwareUpdateStage currentStage = CC3DFirmwareUpdateStage.ValidatingPackage;
        // Local function that matches PublishDelegate, so helpers receive it directly. An empty
        // rawResponse is stored as an empty string rather than hex. The chunk, attempt and
        // critical values reach the progress report only, not the audit event.
        void Publish(
            CC3DFirmwareUpdateStage stage,
            string message,
            string status = "INFO",
            ReadOnlySpan<byte> rawResponse = default,
            int chunks = 0,
            int totalChunks = 0,
            int attempt = 0,
            bool critical = false)
        {
            currentStage = stage;
            manifest.Events.Add(new CC3DFirmwareUpdateAuditEvent
            {
                AtUtc = _utcNow(),
                Stage = stage.ToString(),
                Message = message ?? string.Empty,
                Status = status ?? string.Empty,
                RawResponseHex = rawResponse.IsEmpty
                    ? string.Empty
                    : Convert.ToHexString(rawResponse)
            });
            progress?.Report(new CC3DFirmwareUpdateProgress(
                stage, message ?? string.Empty, chunks, totalChunks, attempt,
                critical, null));
        }

        ICC3DUsbTransport? transport = null;
        IDisposable? deviceLock = null;
        // Stays 0 when the device already answered as Boot, because no version query is possible
        // in that runtime.
        uint previousFirmwareVersion = 0;
        try
        {
            Publish(currentStage, "Validating complete UFW2 structure and trusted P-256 signature.");
            // The package signature is checked before any lock or USB access, and the first audit
            // save runs only after this returns.
            request.Package.RequireTrustedSignature(request.SignatureVerifier);
            audit.SaveAttempt(manifest);

            token.ThrowIfCancellationRequested();
            Publish(CC3DFirmwareUpdateStage.AcquiringChannel,
                "Acquiring the cross-process lock for the exact CC3D Device Path.");
            // The device lock is held until the finally block has disposed the transport, covering every later USB step.
            deviceLock = await CC3DFirmwareDeviceLock.AcquireAsync(
                request.DevicePath, TimeSpan.FromSeconds(5), token).ConfigureAwait(false);
            // Authorization is checked again because acquiring the lock may have waited up to five
            // seconds.
            EnsureAuthorized(request.OperationLease, token);

            transport = _transportFactory()
                ?? throw new InvalidOperationException("CC3D firmware transport factory returned null.");
            if (!await transport.OpenAsync(request.DevicePath, token).ConfigureAwait(false))
                throw new IOException("Unable to open the exact 04B4:1004 CC3D Device Path on EP2/EP6.");

            Publish(CC3DFirmwareUpdateStage.IdentifyingRuntime,
                "Identifying whether the selected channel is running main firmware or Boot v2/v3.");
            // Three attempts with the universal probe only; the legacy Boot probe is reserved for
            // waits that expect Boot.
            var identity = await ProbeIdentityAsync(transport, 3, token).ConfigureAwait(false);
            manifest.InitialRuntime = identity.Runtime.ToString();
            previousFirmwareVersion = 0;
            if (identity.Runtime == CC3DFirmwareRuntimeKind.MainFirmware)
            {
                previousFirmwareVersion = await QueryFirmwareVersionAsync(transport, token)
                    .ConfigureAwait(false);
                manifest.PreviousFirmwareVersion = previousFirmwareVersion;
                // The same-version check applies only when main firmware answered, since that is
                // the only path where the current version is known.
                if (previousFirmwareVersion == request.Package.FirmwareVersion
                    && !request.ForceSameVersion)
                {
                    throw new CC3DFirmwareUpdateException(
                        "Controller already runs " +
                        Ufw2Package.FormatFirmwareVersion(previousFirmwareVersion) +
                        ". A same-version update requires explicit force authorization.");
                }

                // Any session corrections loaded before rebooting can no
                // longer describe the next SD-card firmware.  Invalidate them
                // at the earliest point after identification, so a later
                // failure cannot leave stale RAM state for the new image.
                CC3DAppliedCorrection.Invalidate(request.DevicePath);
                // After the handoff, the device has up to five seconds to answer as Boot;
                // WaitForRuntimeAsync then also tries the legacy Boot probe.
                await EnterBootloaderAsync(
                        transport, request.OperationLease, token, Publish)
                    .ConfigureAwait(false);
                identity = await WaitForRuntimeAsync(
                        transport, CC3DFirmwareRuntimeKind.Bootloader,
                        TimeSpan.FromSeconds(5), token)
                    .ConfigureAwait(false);
            }

            // Both paths meet here: a device that started in Boot skips the handoff but must still
            // report Boot version 2 or newer.
            RequireBootV2(identity);
            manifest.BootVersion = identity.BootVersion;

            var prepare = await PrepareAsync(
                    transport, request.AllowProvision, token, Publish, manifest)
                .ConfigureAwait(false);
            // Replaces the prepare hex recorded during PrepareAsync with the parsed response's raw
            // bytes, and saves before any data is sent.
            ApplyPrepareToManifest(manifest, prepare);
            audit.SaveAttempt(manifest);

            var transfer = await TransferPackageAsync(
                    transport, request, prepare, token, Publish, manifest, audit)
                .ConfigureAwait(false);
            manifest.StreamAttempts = transfer.StreamAttempts;
            manifest.CommitAckWasLost = transfer.CommitAckWasLost;
            manifest.CommitResponseHex = transfer.CommitResponseHex;

            // When the transfer already verified the runtime, that result is reused. Otherwise
            // verification runs with CancellationToken.None, so a cancellation after the data
            // transfer cannot stop this check of what the device now runs.
            var commitVerification = transfer.ReconciledVerification
                ?? await VerifyRunningFirmwareAsync(
                        transport, request.Package.FirmwareVersion,
                        request.AuthenticationExpectation,
                        CancellationToken.None, Publish)
                .ConfigureAwait(false);
            ApplyRuntimeVerificationToManifest(manifest, commitVerification);

            // A cancellation seen here skips the restart without failing the update; the result
            // then carries the post-commit verification instead.
            if (request.RestartAndVerify && !token.IsCancellationRequested)
            {
                manifest.IcapRestartRequested = true;
                // The transport variable is replaced by the re-opened one; RestartAndReopenAsync
                // disposes the old instance, and the finally block disposes whichever one this
                // variable holds.
                transport = await RestartAndReopenAsync(transport, request.DevicePath, token, Publish)
                    .ConfigureAwait(false);
                var verification = await VerifyRunningFirmwareAsync(
                        transport, request.Package.FirmwareVersion, request.AuthenticationExpectation,
                        token, Publish)
                    .ConfigureAwait(false);
                ApplyRuntimeVerificationToManifest(manifest, verification);
                manifest.IcapRestartVerified = true;
                // On the restart path, the reported version and authentication come from the
                // post-restart check.
                commitVerification = verification;
            }

            manifest.CompletedAtUtc = _utcNow();
            manifest.Result = "SUCCESS";
            Publish(CC3DFirmwareUpdateStage.WritingAudit,
                "Writing immutable firmware-update audit evidence.");
            Publish(CC3DFirmwareUpdateStage.Completed,
                "CC3D firmware update and immediate runtime verification completed.",
                "SUCCESS");
            // The last save of the success path passes true, after both the WritingAudit and
            // Completed events are in the manifest.
            audit.SaveAttempt(manifest, true);

            return new CC3DFirmwareUpdateResult
            {
                Succeeded = true,
                CommitAckWasLost = transfer.CommitAckWasLost,
                PreviousFirmwareVersion = previousFirmwareVersion,
                RunningFirmwareVersion = commitVerification.FirmwareVersion,
                Authentication = commitVerification.Authentication,
                Prepare = prepare,
                ChunkSize = transfer.ChunkSize,
                ChunkCount = transfer.ChunkCount,
                StreamAttempts = transfer.StreamAttempts,
                ManifestPath = audit.ArchivePath
            };
        }
        catch (Exception exception)
        {
            // Completion time, result and failing stage are set before Publish below, which moves
            // currentStage to Failed; the stage is therefore captured first.
            manifest.CompletedAtUtc = _utcNow();
            manifest.Result = "FAILED";
            manifest.FailureStage = currentStage.ToString();
            manifest.FailureMessage = exception.Message;
            try
            {
                // The audit copy preserves the exact failed stage.
                Publish(CC3DFirmwareUpdateStage.Failed, exception.Message, "FAILED");
                audit.SaveAttempt(manifest);
            }
            catch (Exception auditException)
            {
                throw new AggregateException(
                    "Firmware update failed and its mandatory audit manifest could not be saved.",
                    exception, auditException);
            }
            // A bare throw keeps the original exception and stack trace when the audit save
            // succeeds.
            throw;
        }
        finally
        {
            // Release order: the critical flag is cleared, the transport is disposed with its
            // errors swallowed, and the device lock goes last, so no other process can claim the
            // path while the transport is still open.
            Volatile.Write(ref _commitCritical, 0);
            try { transport?.Dispose(); } catch { }
            deviceLock?.Dispose();
        }
    }

    /// <summary>
    /// Sends the Boot handoff request at most twice. If the first ACK times out, stale EP6 replies
    /// are drained and the device is probed: Boot means the handoff happened, and main firmware
    /// means the request is sent again. Any other runtime rethrows the original timeout. A second
    /// timeout, or any other exception, propagates.
    /// </summary>
    private async Task EnterBootloaderAsync(
        ICC3DUsbTransport transport,
        IDisposable operationLease,
        CancellationToken token,
        PublishDelegate publish)
    {
        publish(CC3DFirmwareUpdateStage.EnteringBootloader,
            "Requesting the main firmware's safe Boot handoff.");
        // Checked right before the handoff is sent.
        EnsureAuthorized(operationLease, token);

        // If the ACK is lost, request identity instead.  BOOT proves the
        // handoff; MAIN means the main firmware did not enter Boot, so the
        // request is sent once more.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                var response = await WriteReadAsync(
                        transport, CC3DFirmwareUpdateProtocol.EncodeEnterBootloader(),
                        EnterBootTimeoutMs, token)
                    .ConfigureAwait(false);
                CC3DFirmwareUpdateProtocol.ParseEnterBootloaderAck(response);
                // A successful ACK is followed by a 100 ms pause before the caller starts polling
                // for Boot.
                await _delayAsync(TimeSpan.FromMilliseconds(100), token).ConfigureAwait(false);
                return;
            }
            catch (TimeoutException) when (attempt == 0)
            {
                await DrainLateResponsesAsync(transport, token).ConfigureAwait(false);
                var identity = await ProbeIdentityAsync(transport, 3, token).ConfigureAwait(false);
                if (identity.Runtime == CC3DFirmwareRuntimeKind.Bootloader)
                    return;
                if (identity.Runtime != CC3DFirmwareRuntimeKind.MainFirmware)
                    throw;
            }
        }
    }

    /// <summary>
    /// Sends one SDU1 prepare request, then reads 8-byte packets until one is not a progress
    /// packet. Every read is bounded by the time left of a single 120-second deadline. The final
    /// packet is parsed; a status other than Ok, or an unapproved provision mode, throws. The
    /// attempt record stores the result in the catch block and the final elapsed time in the
    /// finally block.
    /// </summary>
    private async Task<CC3DSdPrepareResponse> PrepareAsync(
        ICC3DUsbTransport transport,
        bool allowProvision,
        CancellationToken token,
        PublishDelegate publish,
        CC3DFirmwareUpdateManifest manifest)
    {
        publish(CC3DFirmwareUpdateStage.PreparingSd,
            "Requesting SDU1 target/fallback selection without writing the SD card (120 s total deadline).");
        // The attempt record is added to the manifest before the request is sent, so timeouts and
        // failures are still recorded there.
        var attempt = new CC3DSdPrepareAttemptAudit { StartedAtUtc = _utcNow(), TimeoutMilliseconds = PrepareTimeoutMs };
        manifest.PrepareAttempts.Add(attempt);
        // Cleared so a failed prepare cannot leave an earlier response hex in the manifest.
        manifest.PrepareResponseHex = string.Empty;
        var started = _monotonicMilliseconds();
        // Starting at -1000 means the first throttled packet always passes: for any elapsed time
        // of 0 or more, elapsed minus -1000 is at least 1000.
        long lastPublished = -1000;
        var request = CC3DFirmwareUpdateProtocol.EncodePrepareSdu1();
        var buffer = new byte[8];
        try
        {
            token.ThrowIfCancellationRequested();
            // Written exactly once; the loop only reads, and the timeout message warns against
            // resending.
            await transport.WriteEp2Async(request, token).ConfigureAwait(false);
            byte[] raw;
            CC3DSdPreparePacketAudit packet;
            while (true)
            {
                token.ThrowIfCancellationRequested();
                attempt.ElapsedMilliseconds = _monotonicMilliseconds() - started;
                // Example: with 119,500 ms already elapsed, the next read may wait at most 500 ms;
                // at 120,000 or more, it throws before reading.
                var remaining = PrepareTimeoutMs - attempt.ElapsedMilliseconds;
                if (remaining <= 0) throw CreatePrepareTimeout(attempt);
                // The 120-second total deadline bounds every read.
                var read = await transport.ReadEp6Async(buffer, 0, buffer.Length, checked((int)remaining), token).ConfigureAwait(false);
                attempt.ElapsedMilliseconds = _monotonicMilliseconds() - started;
                // A read of zero or less bytes is treated as a timeout, just like a deadline
                // overrun.
                if (read <= 0) throw CreatePrepareTimeout(attempt);
                if (read > buffer.Length)
                    throw new IOException("SDU1 EP6 read exceeded its response capacity.");
                // Copied out because the same 8-byte buffer is reused for the next packet.
                raw = buffer.AsSpan(0, read).ToArray();
                packet = new CC3DSdPreparePacketAudit
                {
                    AtUtc = _utcNow(),
                    ElapsedMilliseconds = attempt.ElapsedMilliseconds,
                    RawResponseHex = Convert.ToHexString(raw)
                };
                attempt.Responses.Add(packet);
                // Each packet, progress or final, goes through transaction validation against the
                // request before its first byte is inspected.
                CyApiCC3DUsbTransport.ValidateAndNormalizeTransactionResponse(
                    request,
                    raw,
                    read);

                // Only a leading 127 keeps the loop going; the first packet with any other first
                // byte ends it.
                if (raw[0] != 127)
                {
                    // Anything but a PROGRESS (127) packet is the final SDU1 response.
                    break;
                }

                packet.Kind = "PROGRESS";
                var progress = CC3DFirmwareUpdateProtocol.ParsePrepareProgress(raw, manifest.BootVersion);
                // Verify stages set the slot and the listed setup stages clear it; any other stage
                // keeps the previous slot. Example: SlotAVerify then SlotSha256 reports slot A for
                // both.
                var slot = progress.Stage switch
                {
                    CC3DSdPrepareStage.SlotAVerify => "A",
                    CC3DSdPrepareStage.SlotBVerify => "B",
                    CC3DSdPrepareStage.Accepted or
                    CC3DSdPrepareStage.Initialize or
                    CC3DSdPrepareStage.Superblock or
                    CC3DSdPrepareStage.SlotAHeader or
                    CC3DSdPrepareStage.SlotBHeader or
                    CC3DSdPrepareStage.Select => string.Empty,
                    _ => attempt.LastSlot
                };
                attempt.ProgressCount++;
                packet.Stage = attempt.LastStage = progress.Stage.ToString();
                packet.Attempt = attempt.LastAttempt = progress.Attempt;
                packet.Detail = attempt.LastDetail = progress.Detail;
                packet.Slot = attempt.LastSlot = slot;
                // A progress packet that arrives after the deadline still fails, even though a
                // read succeeded.
                if (attempt.ElapsedMilliseconds >= PrepareTimeoutMs)
                    throw CreatePrepareTimeout(attempt);
                // Verify and SHA stages are published at most once per second. Example: last
                // published at 3,000 ms, a packet at 3,400 ms is skipped and one at 4,100 ms is
                // published. Other stages are always published.
                if ((progress.Stage is CC3DSdPrepareStage.SlotAVerify or
                        CC3DSdPrepareStage.SlotBVerify or
                        CC3DSdPrepareStage.SlotSha256) &&
                    attempt.ElapsedMilliseconds - lastPublished < 1000)
                    continue;
                publish(CC3DFirmwareUpdateStage.PreparingSd,
                    $"SDU1 {progress.Stage}: attempt={progress.Attempt}, slot={slot}, " +
                    $"detail=0x{progress.Detail:X8}, elapsed={attempt.ElapsedMilliseconds} ms.",
                    "PROGRESS", raw);
                lastPublished = attempt.ElapsedMilliseconds;
            }
            // The packet variable now holds the final packet that ended the loop.
            packet.Kind = "FINAL";
            manifest.PrepareResponseHex = attempt.FinalResponseHex = packet.RawResponseHex;
            // A final response that arrives after the deadline is still reported as a timeout, not
            // accepted.
            if (attempt.ElapsedMilliseconds >= PrepareTimeoutMs)
                throw CreatePrepareTimeout(attempt);

            var prepare = CC3DFirmwareUpdateProtocol.ParsePrepare(raw);
            // ThrowBootStatus always throws, so execution continues only on Ok.
            if (prepare.Status != CC3DBootStatus.Ok)
                ThrowBootStatus("SDU1 PREPARE", prepare.Status);
            // The device may choose empty-card provision itself; the request must explicitly allow
            // it, or the update stops before any data is sent.
            if (prepare.Mode == CC3DSdUpdateMode.Provision && !allowProvision)
                throw new CC3DFirmwareUpdateException(
                    "SDU1 selected empty-card provision, but this operation has no explicit provision authorization.");
            attempt.Result = "OK";
            publish(CC3DFirmwareUpdateStage.PreparingSd,
                $"SDU1 selected target={prepare.Target}, fallback={prepare.Fallback}, sequence={prepare.NextSequence}; " +
                $"progress={attempt.ProgressCount}, elapsed={attempt.ElapsedMilliseconds} ms.", "OK", raw);
            return prepare;
        }
        catch (Exception exception)
        {
            // Outcome labels are recorded, then the original exception propagates unchanged.
            attempt.Result = exception is OperationCanceledException ? "CANCELLED" :
                exception is TimeoutException ? "TIMEOUT" : "FAILED";
            attempt.FailureMessage = exception.Message;
            throw;
        }
        finally
        {
            attempt.ElapsedMilliseconds = _monotonicMilliseconds() - started;
        }
    }

    /// <summary>
    /// Result of the package transfer. ReconciledVerification is non-null when the transfer already
    /// confirmed the running firmware, and UpdateAsync then skips its own post-commit verification.
    /// </summary>
    private sealed record TransferOutcome(
        int ChunkSize,
        int ChunkCount,
        int StreamAttempts,
        bool CommitAckWasLost,
        string CommitResponseHex,
        RuntimeVerification? ReconciledVerification);

    /// <summary>
    /// Version and authentication read back from the running main firmware.
    /// </summary>
    private sealed record RuntimeVerification(
        uint FirmwareVersion,
        CC3DAuthStatus Authentication);

    /// <summary>
    /// Runs two identity probes without cancellation, and fully verifies only if main firmware
    /// answers. Any failure, including a failed verification, becomes null, so the caller gets an
    /// unconfirmed result instead of an exception.
    /// </summary>
    private async Task<RuntimeVerification?> TryReconcileCommittedRuntimeAsync(
        ICC3DUsbTransport transport,
        CC3DFirmwareUpdateRequest request,
        PublishDelegate publish)
    {
        try
        {
            var identity = await ProbeIdentityAsync(
                    transport, 2, CancellationToken.None)
                .ConfigureAwait(false);
            return identity.Runtime == CC3DFirmwareRuntimeKind.MainFirmware
                ? await VerifyRunningFirmwareAsync(
                        transport, request.Package.FirmwareVersion,
                        request.AuthenticationExpectation,
                        CancellationToken.None, publish)
                    .ConfigureAwait(false)
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Waits up to 15 seconds for main firmware, then requires an exact version match and an
    /// authentication status that meets the expectation. Example: running 0x00010002 against
    /// expected 0x00010003 throws, even though authentication would pass.
    /// </summary>
    private async Task<RuntimeVerification> VerifyRunningFirmwareAsync(
        ICC3DUsbTransport transport,
        uint expectedVersion,
        CC3DFirmwareAuthenticationExpectation expectation,
        CancellationToken token,
        PublishDelegate publish)
    {
        publish(CC3DFirmwareUpdateStage.VerifyingRuntime,
            "Waiting for main firmware, then verifying version and authentication.");
        var runtime = await WaitForRuntimeAsync(
                transport, CC3DFirmwareRuntimeKind.MainFirmware,
                TimeSpan.FromMilliseconds(RuntimeVerificationTimeoutMs), token)
            .ConfigureAwait(false);
        if (runtime.Runtime != CC3DFirmwareRuntimeKind.MainFirmware)
            throw new CC3DFirmwareUpdateException("Main firmware did not appear after COMMIT.");

        var runningVersion = await QueryFirmwareVersionAsync(transport, token)
            .ConfigureAwait(false);
        if (runningVersion != expectedVersion)
            throw new CC3DFirmwareUpdateException(
                $"Running firmware is 0x{runningVersion:X8}; UFW2 requires 0x{expectedVersion:X8}.");

        var authResponse = await WriteReadAsync(
                transport, CC3DFirmwareUpdateProtocol.EncodeAuthenticationQuery(),
                IdentityTimeoutMs, token)
            .ConfigureAwait(false);
        var authentication = CC3DFirmwareUpdateProtocol.ParseAuthentication(authResponse);
        RequireAuthentication(authentication, expectation);
        publish(CC3DFirmwareUpdateStage.VerifyingRuntime,
            $"Runtime verified: version=0x{runningVersion:X8}, auth={authentication.RawVerdict}, allowed={authentication.ControlAllowed}.",
            "OK", authResponse);
        return new RuntimeVerification(runningVersion, authentication);
    }

    private async Task<ICC3DUsbTransport> RestartAndReopenAsync(
        ICC3DUsbTransport current,
        string exactDevicePath,
        CancellationToken token,
        PublishDelegate publish)
    {
        publish(CC3DFirmwareUpdateStage.RestartingFpga,
            "Requesting ICAP/IPROG restart; USB must disappear and re-enumerate on the same Device Path.");
        // The restart ACK is parsed before the transport is closed, so a rejected request fails
        // while the channel is still open.
        var response = await WriteReadAsync(
                current, CC3DFirmwareUpdateProtocol.EncodeColdRestart(),
                IdentityTimeoutMs, token)
            .ConfigureAwait(false);
        CC3DFirmwareUpdateProtocol.ParseColdRestartAck(response);
        // Disposed before polling so this process's handle does not hold the device across its
        // disappearance; the caller's reference still points here until a new transport returns.
        current.Dispose();

        publish(CC3DFirmwareUpdateStage.WaitingForReenumeration,
            "Waiting for the selected USB channel to disappear.");
        bool disappeared = false;
        var disappearClock = Stopwatch.StartNew();
        // Polls every 100 ms for up to 15 seconds; an enumeration that throws counts as not yet
        // seen, never as disappearance.
        while (disappearClock.Elapsed < TimeSpan.FromSeconds(15))
        {
            token.ThrowIfCancellationRequested();
            if (TryIsExactDevicePresent(exactDevicePath, out var present) && !present)
            {
                disappeared = true;
                break;
            }
            await _delayAsync(TimeSpan.FromMilliseconds(100), token).ConfigureAwait(false);
        }
        if (!disappeared)
            throw new CC3DFirmwareUpdateException(
                "ICAP restart ACK was received, but USB disappearance was not observed.");

        publish(CC3DFirmwareUpdateStage.WaitingForReenumeration,
            "Waiting for the same CC3D Device Path to re-enumerate.");
        var reappearClock = Stopwatch.StartNew();
        // Reappearance gets up to 90 seconds at 250 ms intervals. Each time the path is present, a
        // fresh transport is made and opened.
        while (reappearClock.Elapsed < TimeSpan.FromSeconds(90))
        {
            token.ThrowIfCancellationRequested();
            if (TryIsExactDevicePresent(exactDevicePath, out var present) && present)
            {
                var candidate = _transportFactory();
                try
                {
                    // An open that returns false disposes the candidate and keeps polling; an open
                    // that throws disposes it and ends the wait with that exception.
                    if (await candidate.OpenAsync(exactDevicePath, token).ConfigureAwait(false))
                        return candidate;
                }
                catch
                {
                    candidate.Dispose();
                    throw;
                }
                candidate.Dispose();
            }
            await _delayAsync(TimeSpan.FromMilliseconds(250), token).ConfigureAwait(false);
        }
        throw new CC3DFirmwareUpdateException(
            "CC3D did not re-enumerate on the same Device Path after ICAP restart.");
    }

    /// <summary>
    /// Polls with single-attempt probes until the expected runtime answers or the timeout passes.
    /// Timeout, invalid-data and update errors are swallowed, and the last one is kept as the inner
    /// exception. A different runtime simply loops. Expecting Boot also enables the legacy Boot
    /// probe.
    /// </summary>
    private async Task<CC3DFirmwareIdentity> WaitForRuntimeAsync(
        ICC3DUsbTransport transport,
        CC3DFirmwareRuntimeKind expected,
        TimeSpan timeout,
        CancellationToken token)
    {
        var clock = Stopwatch.StartNew();
        Exception? last = null;
        while (clock.Elapsed < timeout)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                var identity = await ProbeIdentityAsync(
                        transport, 1, token,
                        expected == CC3DFirmwareRuntimeKind.Bootloader)
                    .ConfigureAwait(false);
                if (identity.Runtime == expected)
                    return identity;
            }
            catch (Exception exception) when (
                exception is TimeoutException or InvalidDataException or CC3DFirmwareUpdateException)
            {
                last = exception;
            }
            await _delayAsync(TimeSpan.FromMilliseconds(100), token).ConfigureAwait(false);
        }
        // Cancellation and unlisted exception types escape the loop early; only an expired timeout
        // reaches this throw.
        throw new TimeoutException($"Timed out waiting for CC3D runtime {expected}.", last);
    }

    /// <summary>
    /// Each attempt sends the universal probe, plus the legacy Boot probe when allowed, and returns
    /// the first identity whose runtime is not Unknown. After any probe that does not return, late
    /// replies are drained. Attempts are 75 ms apart, with no delay after the last. Example: three
    /// attempts with the legacy probe send up to six probes with two delays.
    /// </summary>
    private async Task<CC3DFirmwareIdentity> ProbeIdentityAsync(
        ICC3DUsbTransport transport,
        int attempts,
        CancellationToken token,
        bool allowLegacyBootProbe = false)
    {
        Exception? last = null;
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            token.ThrowIfCancellationRequested();
            var probes = allowLegacyBootProbe
                ? new[]
                {
                    CC3DFirmwareUpdateProtocol.EncodeUniversalIdentityProbe(),
                    CC3DFirmwareUpdateProtocol.EncodeBootIdentityProbe()
                }
                : new[] { CC3DFirmwareUpdateProtocol.EncodeUniversalIdentityProbe() };

            foreach (var probe in probes)
            {
                try
                {
                    var response = await WriteReadAsync(
                            transport, probe, IdentityTimeoutMs, token)
                        .ConfigureAwait(false);
                    var identity = CC3DFirmwareUpdateProtocol.ParseIdentity(response);
                    // An Unknown runtime is recorded as invalid data so the final error shows the
                    // raw reply.
                    if (identity.Runtime != CC3DFirmwareRuntimeKind.Unknown)
                        return identity;
                    last = new InvalidDataException(
                        $"Unknown identity response {Convert.ToHexString(response)}.");
                }
                catch (Exception exception) when (
                    exception is TimeoutException or InvalidDataException or IOException)
                {
                    last = exception;
                }
                // Do not mix a late response from one request shape with the
                // next request shape's framing.
                await DrainLateResponsesAsync(transport, token).ConfigureAwait(false);
            }

            if (attempt + 1 < attempts)
                await _delayAsync(TimeSpan.FromMilliseconds(75), token).ConfigureAwait(false);
        }
        // Reached only when every probe of every attempt failed; the last failure becomes the
        // inner exception.
        throw new CC3DFirmwareUpdateException(
            "Unable to identify the selected CC3D runtime after draining late EP6 responses.",
            default, last);
    }

    private async Task<uint> QueryFirmwareVersionAsync(
        ICC3DUsbTransport transport,
        CancellationToken token)
    {
        var response = await WriteReadAsync(
                transport, CC3DFirmwareUpdateProtocol.EncodeFirmwareVersionQuery(),
                IdentityTimeoutMs, token)
            .ConfigureAwait(false);
        return CC3DFirmwareUpdateProtocol.ParseFirmwareVersion(response);
    }

    /// <summary>
    /// Writes the request on EP2, then makes a single EP6 read into a buffer sized by the request's
    /// leading bytes. A read of zero or fewer bytes throws TimeoutException, and the result is a
    /// copy cut to the length returned by transaction validation.
    /// </summary>
    private static async Task<byte[]> WriteReadAsync(
        ICC3DUsbTransport transport,
        byte[] request,
        int timeoutMilliseconds,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        await transport.WriteEp2Async(request, token).ConfigureAwait(false);

        // List patterns without .. match only that exact length. Example: a two-byte request [124,
        // 2] gets 12 bytes, while [124, 2, 0] falls through to the 8-byte default.
        int capacity = request switch
        {
            [125, ..] => 16,
            [124, 2] => 12,
            [123, 2] => 4,
            [233, ..] => 4,
            _ => 8
        };
        var response = new byte[capacity];
        var read = await transport.ReadEp6Async(
                response, 0, response.Length, timeoutMilliseconds, token)
            .ConfigureAwait(false);
        if (read <= 0)
            throw new TimeoutException(
                $"CC3D response timed out after opcode 0x{request[0]:X2}.");

        var valid = CyApiCC3DUsbTransport.ValidateAndNormalizeTransactionResponse(request,
            response,
            read);
        return response.AsSpan(0, valid).ToArray();
    }

    /// <summary>
    /// Uses 25 ms reads into a 256-byte buffer, larger than any reply capacity above. Example:
    /// three stale replies are read, and the fourth read returns nothing and ends the drain. If all
    /// eight reads return data, it throws.
    /// </summary>
    private static async Task DrainLateResponsesAsync(
        ICC3DUsbTransport transport,
        CancellationToken token)
    {
        var buffer = new byte[256];
        // Discard at most eight stale EP6 responses.  If more remain, the
        // alignment of every later response is unknown, so fail explicitly.
        for (var index = 0; index < 8; index++)
        {
            token.ThrowIfCancellationRequested();
            var read = await transport.ReadEp6Async(
                    buffer, 0, buffer.Length, 25, token)
                .ConfigureAwait(false);
            if (read <= 0)
                return;
        }
        throw new CC3DFirmwareUpdateException(
            "EP6 still contained responses after the bounded drain; protocol alignment is unknown.");
    }

    private async Task RecoveryDelayAsync(
        ICC3DUsbTransport transport,
        CancellationToken token)
    {
        // Purge stale EP6 responses, then wait the bounded 15 ms delay.
        await DrainLateResponsesAsync(transport, token).ConfigureAwait(false);
        await _delayAsync(TimeSpan.FromMilliseconds(15), token).ConfigureAwait(false);
    }

    /// <summary>
    /// Takes the smallest of the request, the device maximum and 248, then rounds down to a
    /// multiple of 4. Example: request 248 with device maximum 130 gives 128. A device maximum of 3
    /// gives 0 and throws, as does any negative maximum.
    /// </summary>
    private static int ResolveChunkSize(int requested, int deviceMaximum)
    {
        if (requested is < 4 or > 248 || (requested & 3) != 0)
            throw new ArgumentOutOfRangeException(
                nameof(requested),
                "Requested UFW2 chunk must be 4..248 bytes and 4-byte aligned.");
        var maximum = Math.Min(requested, Math.Min(
            deviceMaximum, 248));
        var resolved = maximum & ~3;
        if (resolved < 4)
            throw new CC3DFirmwareUpdateException(
                $"Boot maximum DATA chunk {deviceMaximum} is unusable.");
        return resolved;
    }

    /// <summary>
    /// Returns false only when enumeration itself throws, so callers can tell an unknown answer
    /// from a device that is confirmed absent. The path comparison ignores case.
    /// </summary>
    private static bool TryIsExactDevicePresent(string exactDevicePath, out bool present)
    {
        try
        {
            present = SOLROVIADeviceEnumerator.FindDevicePaths().Any(path =>
                string.Equals(path, exactDevicePath, StringComparison.OrdinalIgnoreCase));
            return true;
        }
        catch
        {
            present = false;
            return false;
        }
    }

    /// <summary>
    /// Ok returns. A status listed as recoverable throws the nested subclass; any other status
    /// throws the base type. Both carry the status byte, so handlers that catch the base type also
    /// catch recoverable failures.
    /// </summary>
    private static void RequireStreamOk(string operation, CC3DBootStatus status)
    {
        if (status == CC3DBootStatus.Ok) return;
        var message = $"UFW2 {operation} failed with " +
            $"{CC3DFirmwareUpdateProtocol.DescribeStatus(status)}.";
        if (CC3DFirmwareUpdateProtocol.IsRecoverableStreamStatus(status))
            throw new RecoverableFirmwareStreamException(
                message, (byte)status);
        throw new CC3DFirmwareUpdateException(message, (byte)status);
    }

    /// <summary>
    /// The nested subtype exists so IsRecoverable can tell retryable stream statuses apart from
    /// other update failures.
    /// </summary>
    private sealed class RecoverableFirmwareStreamException(
        string message, byte? status = null)
        : CC3DFirmwareUpdateException(message, status, null);

    /// <summary>
    /// Expression-bodied but always throws, so call sites fall through only when the status was Ok.
    /// </summary>
    private static void ThrowBootStatus(string operation, CC3DBootStatus status)
        => throw new CC3DFirmwareUpdateException(
            operation + " failed with " +
            CC3DFirmwareUpdateProtocol.DescribeStatus(status) + ".",
            (byte)status);

    /// <summary>
    /// Recoverable stream statuses, timeouts and I/O errors qualify; any other
    /// CC3DFirmwareUpdateException does not.
    /// </summary>
    private static bool IsRecoverable(Exception exception)
        => exception is RecoverableFirmwareStreamException or TimeoutException or IOException;

    /// <summary>
    /// Requires the Boot runtime with version 2 or newer; for example, Boot version 1 is rejected
    /// even though it is running Boot.
    /// </summary>
    private static void RequireBootV2(CC3DFirmwareIdentity identity)
    {
        if (identity.Runtime != CC3DFirmwareRuntimeKind.Bootloader)
            throw new CC3DFirmwareUpdateException(
                "The selected channel is not running CC3D Boot.");
        if (identity.BootVersion < 2)
            throw new CC3DFirmwareUpdateException(
                $"CC3D Boot version {identity.BootVersion} is older than required version 2.");
    }

    /// <summary>
    /// First rejects any status where control is not allowed, or where the verdict is NoChip,
    /// Internal or Unchecked, whatever the expectation. Then the expectation picks the accepted
    /// verdicts, and an unlisted expectation value rejects. Example: a Pass expectation with a
    /// debug-mismatch-bypass status is rejected.
    /// </summary>
    private static void RequireAuthentication(
        CC3DAuthStatus status,
        CC3DFirmwareAuthenticationExpectation expectation)
    {
        if (!status.ControlAllowed ||
            status.RawVerdict is
                CC3DAuthVerdict.NoChip or
                CC3DAuthVerdict.Internal or
                CC3DAuthVerdict.Unchecked)
        {
            throw new CC3DFirmwareUpdateException(
                $"Controller authentication is {status.RawVerdict}, allowed={status.ControlAllowed}.");
        }

        var accepted = expectation switch
        {
            CC3DFirmwareAuthenticationExpectation.Pass =>
                status.RawVerdict == CC3DAuthVerdict.Pass,
            CC3DFirmwareAuthenticationExpectation.MismatchBypass =>
                status.IsDebugMismatchBypass,
            CC3DFirmwareAuthenticationExpectation.AnyAllowed =>
                status.RawVerdict == CC3DAuthVerdict.Pass || status.IsDebugMismatchBypass,
            _ => false
        };
        if (!accepted)
            throw new CC3DFirmwareUpdateException(
                $"Authentication {status.RawVerdict} does not satisfy expected mode {expectation}.");
    }

    /// <summary>
    /// Cancellation is checked first, so it surfaces as OperationCanceledException rather than as a
    /// lease failure. A lease that still authorizes but whose capability token is already cancelled
    /// is also rejected.
    /// </summary>
    private static void EnsureAuthorized(IDisposable lease, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        CancellationToken capability;
        if (!LaserOperationLaunchGate.TryAuthorizeCurrentLease(
                lease,
                LaserOperationCapability.Motion | LaserOperationCapability.Laser,
                out capability) ||
            capability.IsCancellationRequested)
            throw new UnauthorizedAccessException(
                "The CC3D firmware-update lease is no longer current.");
    }

    /// <summary>
    /// Rejects null parts and a blank path, and refuses the 04B4:2012 path in either separator
    /// form. It also enforces bounds: chunk 4 to 248 and divisible by 4 (64 passes, 250 and 6
    /// fail), pacing 0 to 1000 ms, and recoveries 0 to 10.
    /// </summary>
    private static void ValidateRequest(CC3DFirmwareUpdateRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Package);
        ArgumentNullException.ThrowIfNull(request.SignatureVerifier);
        if (string.IsNullOrWhiteSpace(request.DevicePath))
            throw new ArgumentException("An exact CC3D Device Path is required.", nameof(request));
        if (request.DevicePath.Contains("VID_04B4&PID_2012", StringComparison.OrdinalIgnoreCase) ||
            request.DevicePath.Contains("VID_04B4+PID_2012", StringComparison.OrdinalIgnoreCase))
            throw new CC3DFirmwareUpdateException(
                "The selected channel is the temporary 04B4:2012 FlashBridge. Formal SDU1 update is forbidden until the production FPGA/USB image is restored.");
        if (request.RequestedChunkSize is < 4 or > 248 ||
            (request.RequestedChunkSize & 3) != 0)
            throw new ArgumentOutOfRangeException(nameof(request.RequestedChunkSize));
        if (request.DataPacingMilliseconds is < 0 or > 1000)
            throw new ArgumentOutOfRangeException(nameof(request.DataPacingMilliseconds));
        if (request.MaximumStreamRecoveries is < 0 or > 10)
            throw new ArgumentOutOfRangeException(nameof(request.MaximumStreamRecoveries));
    }

    /// <summary>
    /// The package path is made absolute and a blank path is stored as empty. The CRC and addresses
    /// are stored as eight-digit hex strings, and the version appears both formatted and raw.
    /// </summary>
    private static CC3DFirmwareUpdateManifest CreateManifest(
        CC3DFirmwareUpdateRequest request,
        DateTimeOffset startedAt)
        => new()
        {
            StartedAtUtc = startedAt,
            DevicePath = request.DevicePath,
            PackagePath = string.IsNullOrWhiteSpace(request.PackagePath)
                ? string.Empty
                : Path.GetFullPath(request.PackagePath),
            PackageLength = request.Package.Length,
            PackageSha256 = request.Package.Sha256,
            PackageCrc32 = $"0x{request.Package.Crc32:X8}",
            FormatVersion = request.Package.FormatVersion,
            KeyId = request.Package.KeyId,
            ProductId = request.Package.ProductId,
            FirmwareVersion = Ufw2Package.FormatFirmwareVersion(request.Package.FirmwareVersion),
            FirmwareVersionRaw = request.Package.FirmwareVersion,
            BuildId = request.Package.BuildId,
            LoadAddress = $"0x{request.Package.LoadAddress:X8}",
            EntryAddress = $"0x{request.Package.EntryAddress:X8}",
            Flags = request.Package.Flags,
            RequestedChunkSize = request.RequestedChunkSize,
            DataPacingMilliseconds = request.DataPacingMilliseconds,
            MaximumStreamRecoveries = request.MaximumStreamRecoveries,
            AuthenticationExpectation = request.AuthenticationExpectation.ToString()
        };

    private static void ApplyPrepareToManifest(
        CC3DFirmwareUpdateManifest manifest,
        CC3DSdPrepareResponse prepare)
    {
        manifest.PrepareResponseHex = Convert.ToHexString(prepare.RawResponse.Span);
        manifest.PrepareMode = prepare.Mode.ToString();
        manifest.TargetSlot = prepare.Target.ToString();
        manifest.FallbackSlot = prepare.Fallback.ToString();
        manifest.NextSequence = prepare.NextSequence;
    }

    /// <summary>
    /// On the restart path this runs twice, and the post-restart values overwrite the post-commit
    /// ones.
    /// </summary>
    private static void ApplyRuntimeVerificationToManifest(
        CC3DFirmwareUpdateManifest manifest,
        RuntimeVerification verification)
    {
        manifest.RunningFirmwareVersion = verification.FirmwareVersion;
        manifest.AuthenticationVerdict = verification.Authentication.RawVerdict.ToString();
        manifest.AuthenticationAllowed = verification.Authentication.ControlAllowed;
        manifest.AuthenticationFlags = verification.Authentication.Flags;
    }

    /// <summary>
    /// Only sets the flag; transports and locks belong to each UpdateAsync call and are released in
    /// its finally block.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref _disposed, 1);

    /// <summary>
    /// The message carries the last progress stage, slot and detail so the audit and error text
    /// show how far the device got.
    /// </summary>
    private static TimeoutException CreatePrepareTimeout(CC3DSdPrepareAttemptAudit attempt)
        => new(
            $"SDU1 PREPARE exceeded its {PrepareTimeoutMs} ms total deadline or returned no final result; " +
            $"elapsed={attempt.ElapsedMilliseconds} ms, progress={attempt.ProgressCount}, " +
            $"lastStage={attempt.LastStage}, slot={attempt.LastSlot}, detail=0x{attempt.LastDetail:X8}. " +
            "No BEGIN has been issued for this PREPARE; do not blindly resend SDU1."
        );

    /// <summary>
    /// Mirrors the parameters and defaults of the local Publish function, so it converts to this
    /// delegate and helpers can call it with just a stage and message.
    /// </summary>
    private delegate void PublishDelegate(
        CC3DFirmwareUpdateStage stage,
        string message,
        string status = "INFO",
        ReadOnlySpan<byte> rawResponse = default,
        int chunks = 0,
        int totalChunks = 0,
        int attempt = 0,
        bool critical = false);
}
