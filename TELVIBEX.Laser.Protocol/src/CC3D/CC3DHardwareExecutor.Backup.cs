/*
 * Runs one dark optical positioning operation on a CC3D device. It takes exclusive gates and a
 * correction block, then opens a transport and checks the firmware. It downloads a correction
 * grid, moves to the target in dark mode and reads the command position back to confirm it. While
 * the operation runs, its transport and stop source are published in shared fields under
 * _activeGate, and they are cleared afterwards. The first exception becomes the result, later
 * cleanup errors are attached to its Data, and the applied correction is invalidated unless the
 * failure was a plain cancellation or the transport's verified input rejection.
 */
using System.Runtime.ExceptionServices;
using TELVIBEX.Common;

namespace TELVIBEX.Laser.Protocol.CC3D;

internal sealed partial class CC3DHardwareExecutor : IDisposable
{
    public async Task<CC3DOpticalPositionResult> PositionOpticalDarkAsync(
        CC3DOpticalPositionRequest request, IDisposable lease,
        LaserOperationCapability capability, CancellationToken ct)
    {
        // Operations run one at a time: _runGate is released only in the innermost finally, after
        // all cleanup.
        await _runGate.WaitAsync(ct).ConfigureAwait(false);
        // Every later step uses this linked token rather than ct, and the same source is published
        // as _activeStop.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        CC3DHardwareExecutor.OpticalPositionTransport? transport = null;
        CC3DFirmwareDeviceLock? deviceLock = null;
        IDisposable? indeterminanteBlock = null;
        // controlled marks the point after which the finally block must write dark again; readback
        // is filled only after positioning.
        Exception? failure = null; var controlled = false; var cleanupFailed = false; CC3DEncodedPosition readback = default;
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            ThrowIfStopped(stop.Token);
            // This block is held for the whole run and disposed last, just before the gates are
            // released.
            indeterminanteBlock = await CC3DAppliedCorrection.AcquireAsync(
                request.DevicePath, stop.Token, requireNoMutation: true).ConfigureAwait(false);
            // A null factory result throws before anything is published; the transport uses
            // ThrowIfStopped as its stop check.
            transport = new(_transportFactory() ?? throw new InvalidOperationException(
                "CC3D transport is unavailable."), ThrowIfStopped, request.InputSafetyCheck, concurrentMotionAccepted: false);
            // The transport is published with control not yet allowed; control is enabled only
            // after the input and current checks pass.
            lock (_activeGate) { _activeTransport = transport; _activeStop = stop; _activeListSession = null; _activeControlAllowed = false; _activeConcurrentRotary = false; }
            deviceLock = await CC3DFirmwareDeviceLock.AcquireAsync(
                request.DevicePath, TimeSpan.FromSeconds(2), stop.Token).ConfigureAwait(false);
            if (await transport.OpenAsync(request.DevicePath, stop.Token).ConfigureAwait(false) is false)
                throw new IOException("Unable to open the selected CC3D optical positioning channel.");
            await DrainInitialRepliesAsync(transport, stop.Token).ConfigureAwait(false);
            var firmwareVersion = await RequireRuntimeAuthorizationAsync(transport, stop.Token)
                .ConfigureAwait(false);
            // The firmware check runs only when the request names a version.
            if (request.ExpectedFirmwareVersion is { } expectedFirmwareVersion &&
                firmwareVersion != expectedFirmwareVersion) throw new CC3DProtocolException(
                    "The optical positioning firmware differs from the requested version.");
            // Idle recovery is allowed only during preparation; the inner finally turns it off
            // even if preparation throws.
            transport.AllowIdleRecovery = true;
            try
            {
                await PrepareNewOperationAsync(transport, CC3DStartRecovery.ForLease(lease,
                    request.DevicePath), _ => Task.CompletedTask, () => { },
                    ct: stop.Token).ConfigureAwait(false);
            }
            finally { transport.AllowIdleRecovery = false; }
            // The correction pool is checked twice: here without identity, and again with identity
            // after the Abort frame.
            await RequireEmptyCorrectionPoolAsync(transport,
                identityRequired: false, stop.Token).ConfigureAwait(false);
            await transport.CheckInputsAsync(stop.Token).ConfigureAwait(false);
            // From this point a failure still triggers the dark rewrite in the finally block.
            transport.CheckCurrent(stop.Token); controlled = true;
            lock (_activeGate) _activeControlAllowed = true;
            await WriteOpticalDarkStrictAsync(transport, false).ConfigureAwait(false);
            transport.CheckCurrent(stop.Token);
            transport.CheckInputsBeforePosition = true;
            var firstPosition = await ReadOpticalCommandPositionAsync(
                transport, stop.Token).ConfigureAwait(false);
            // All three axes must match exactly. For example, expected (10,0,0) against read
            // (10,0,1) throws before the Abort frame or any movement.
            if (request.ExpectedCommandPosition is { } expected &&
                (firstPosition.X != expected.X || firstPosition.Y != expected.Y
                    || firstPosition.Z != expected.Z))
                throw new InvalidOperationException(
                    "Optical command position changed; no positioning command was sent.");
            await WriteAsync(transport,
                Frame(CC3DOpcode.Abort, W().I16(0)), stop.Token).ConfigureAwait(false);
            var initialStatus = await RequireIdleBeforeConfigurationAsync(
                transport, stop.Token).ConfigureAwait(false);
            await RequireEmptyCorrectionPoolAsync(transport,
                identityRequired: true, stop.Token).ConfigureAwait(false);
            // The token links this invalidation to the Confirm call below; the correction counts
            // as not applied in between.
            var invalidationToken = CC3DAppliedCorrection.Invalidate(request.DevicePath);
            await InitializeBlankLegacyCorrectionAsync(
                transport, initialStatus, ct: stop.Token).ConfigureAwait(false);
            await DownloadCorrectionGridAsync(
                transport, request.DeviceCorrectionGridPlan, stop.Token).ConfigureAwait(false);
            await RequireCorrectionActiveAfterCommitAsync(transport,
                ct: stop.Token).ConfigureAwait(false);
            CC3DAppliedCorrection.Confirm(
                request.DevicePath, invalidationToken,
                request.DeviceCorrectionGridPlan, firmwareVersion);
            await transport.CheckInputsAsync(stop.Token).ConfigureAwait(false);
            // The lambda reads controlled live rather than copying its current value.
            await MoveDarkPositionAsync(transport, request.Target, request.CorrectionGrid,
                () => controlled, null, reason: "optical_position_command_confirmed",
                ct: stop.Token).ConfigureAwait(false);
            await transport.CheckInputsAsync(stop.Token).ConfigureAwait(false);
            var positioned = await ReadOpticalCommandPositionAsync(
                transport, stop.Token).ConfigureAwait(false);
            readback = positioned;
            // readback is already stored, but on a mismatch the failure is rethrown, so that value
            // is never returned.
            if (positioned.X != request.Target.X || positioned.Y != request.Target.Y
                || positioned.Z != request.Target.Z) throw new CC3DProtocolException(
                    "Optical command position changed after positioning; the reference is not confirmed.");
            transport.CheckCurrent(stop.Token);
        }
        catch (Exception ex)
        {
            // A cancellation or the transport's verified input rejection leaves the correction
            // state untouched; any other failure invalidates it.
            if (transport is not null &&
                !(ex is OperationCanceledException || ex ==
                    transport.VerifiedInputRejection)) CC3DAppliedCorrection.Invalidate(
                    request.DevicePath);
            Record(ex);
        }
        finally
        {
            // CancellationToken.None lets cleanup proceed even after the caller cancels.
            await _shutdownGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            try
            {
                // Dark is rewritten only if control was reached and the transport is still open,
                // and the call is told whether a failure is pending.
                if (controlled && transport?.IsOpen == true)
                    try
                    {
                        await WriteOpticalDarkStrictAsync(transport,
                            failure is not null).ConfigureAwait(false);
                    }
                    catch (Exception ex) { cleanupFailed = true; Record(ex); }
                // The final current check runs only on success, and its exception becomes the
                // result failure.
                if (failure is null) try { transport?.CheckCurrent(stop.Token); }
                    catch (Exception ex) { Record(ex); }
                // The shared slots are cleared only if they still hold this run's transport.
                lock (_activeGate)
                    if (ReferenceEquals(_activeTransport, transport))
                    {
                        _activeTransport = null; _activeStop = null;
                        _activeListSession = null; _activeControlAllowed = false; _activeConcurrentRotary = false;
                    }
                try { transport?.Dispose(); }
                catch (Exception ex) { cleanupFailed = true; Record(ex); }
                try { deviceLock?.Dispose(); }
                catch (Exception ex) { cleanupFailed = true; Record(ex); }
            }
            finally
            {
                // The correction block is disposed first, then _shutdownGate is released, then
                // _runGate.
                indeterminanteBlock?.Dispose(); _shutdownGate.Release(); _runGate.Release();
            }
        }
        if (failure is not null)
        {
            // By operator precedence, a cleanup failure invalidates the correction even when the
            // main failure was a cancellation.
            if (cleanupFailed || failure is not OperationCanceledException &&
                    failure != transport?.VerifiedInputRejection ||
                failure.Data.Contains("CC3D.OpticalPosition.CleanupFailure"))
                CC3DAppliedCorrection.Invalidate(request.DevicePath);
            // Rethrowing this way keeps the original stack trace.
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
        // The result pairs the confirmed readback with the grid's SourceSha256.
        return new(readback, request.CorrectionGrid.SourceSha256, true);

        void ThrowIfStopped(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            ObjectDisposedException.ThrowIf(_disposed, this);
        }

        void Record(Exception ex)
        {
            // Only the first exception is kept; each later exception overwrites the same Data key,
            // so only the last cleanup message survives.
            if (failure is null) failure = ex;
            else failure.Data["CC3D.OpticalPosition.CleanupFailure"] = ex.Message;
        }
    }
}
