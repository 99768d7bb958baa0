/*
 * Moves the connected CC3D lens to the stored origin, or to the galvo center in XY-only mode,
 * between marking submissions, with the optics held dark. The outer method wraps the core in an
 * optional audit record, and its finally blocks dispose the audit, clear the between-submission
 * owner, dispose the stop source and release the run gate. The core acquires the external
 * correction owner, then the firmware device lock, then opens a wrapped transport. Before any
 * position command it rechecks firmware, applied correction, the idle state and an empty
 * correction pool. Cleanup runs under the shutdown gate and folds any cleanup failures into the
 * exception it rethrows.
 */
using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace TELVIBEX.Laser.Protocol.CC3D
{
    internal sealed partial class CC3DHardwareExecutor : IDisposable
    {
        /// <summary>
        /// Returns the core's result or rethrows its exception. Whatever happens, this method
        /// releases _runGate and disposes stop, so the caller must already hold _runGate and must
        /// not reuse stop afterwards.
        /// </summary>
        private async Task<bool> ReturnOriginBetweenSubmissionsAsync(
            BetweenSubmissionOriginReturn context,
            CancellationTokenSource stop)
        {
            CC3DMarkingAudit audit = null;
            try
            {
                // TryCreateOriginReturn may yield null, so every later use of audit is
                // null-conditional.
                audit = CC3DMarkingAudit.TryCreateOriginReturn(
                    context.DevicePath,
                    context.Origin,
                    context.Grid.SourceSha256,
                    context.FirmwareVersion,
                    context.SourceAuditPath);
                var succeeded = await ReturnOriginBetweenSubmissionsCoreAsync(
                    context,
                    stop,
                    audit).ConfigureAwait(false);
                // The record marks the command position as confirmed, while physical motion and
                // optical emission are written as not verified.
                audit?.Write(
                    "between_submission_origin_completed",
                    new
                    {
                        commandPositionConfirmed = succeeded,
                        physicalMotionVerified = false,
                        opticalEmissionVerified = false
                    },
                    null);
                return succeeded;
            }
            catch (Exception ex)
            {
                audit?.Write("between_submission_origin_failed", null, ex);
                // Adds the audit file path to the exception data before the rethrow, so whoever
                // handles the exception can find the evidence.
                if (audit != null)
                    ex.Data["CC3D.Marking.EvidencePath"] = audit.FilePath;
                throw;
            }
            finally
            {
                // These finally blocks are nested so that each later release still runs if an
                // earlier Dispose throws.
                try
                {
                    audit?.Dispose();
                }
                finally
                {
                    ClearBetweenSubmissionOwner(stop);
                    try
                    {
                        stop.Dispose();
                    }
                    finally
                    {
                        _runGate.Release();
                    }
                }
            }
        }

        /// <summary>
        /// Only returns true. Every failure, including cleanup failures and a stop requested late,
        /// is thrown instead.
        /// </summary>
        private async Task<bool> ReturnOriginBetweenSubmissionsCoreAsync(
            BetweenSubmissionOriginReturn context,
            CancellationTokenSource stop,
            CC3DMarkingAudit audit)
        {
            ICC3DUsbTransport opened = null;
            OpticalPositionTransport sourceTransport = null;
            CC3DFirmwareDeviceLock deviceLock = null;
            IDisposable externalOwner = null;
            var controlOwner = false;
            Exception failure = null;
            // Cleanup errors are collected here. The flag set on it later records that control was
            // taken.
            var safetyFailures = new OwnedSafetyFailures();
            try
            {
                ThrowIfStopped(stop.Token);
                // Acquired in the order external owner, then device lock. The finally block
                // disposes them in reverse order.
                externalOwner = await CC3DAppliedCorrection.AcquireAsync(
                    context.DevicePath,
                    stop.Token,
                    true).ConfigureAwait(false);
                ThrowIfStopped(stop.Token);
                deviceLock = await CC3DFirmwareDeviceLock.AcquireAsync(
                    context.DevicePath,
                    TimeSpan.FromSeconds(2),
                    stop.Token).ConfigureAwait(false);
                // Cancellation is checked again after each await, so a stop stops the sequence
                // before the next resource is taken.
                ThrowIfStopped(stop.Token);
                // Open is only channel setup. No position or correction command reaches
                // the lens before this exact connected CC3D passes the same checks as
                // an active completed marking submission.
                var created = _transportFactory() ??
                    throw new InvalidOperationException("CC3D transport is unavailable.");
                // When auditing, raw USB transfers go to the audit as evidence, and every
                // transport call passes through the audit wrapper.
                if (audit != null)
                {
                    if (created is CyApiCC3DUsbTransport usbTransport)
                        usbTransport.TransferEvidence = audit.Transfer;
                    created = new CC3DMarkingAuditTransport(created, audit);
                }
                sourceTransport = new OpticalPositionTransport(
                    created,
                    ThrowIfStopped,
                    context.InputSafetyCheck ?? (_ => true),
                    context.XyOnly);
                opened = OwnedSafetyTransport.Wrap(sourceTransport, safetyFailures);
                lock (_activeGate)
                {
                    // Published under _activeGate before opening. The finally block clears it only
                    // while _activeStop still refers to this stop.
                    _activeTransport = opened;
                }
                var ready = await opened.OpenAsync(
                    context.DevicePath,
                    stop.Token).ConfigureAwait(false);
                if (!ready) throw new IOException(
                    "Unable to open the completed submission's CC3D channel.");
                await DrainInitialRepliesAsync(opened, stop.Token).ConfigureAwait(false);
                var physicalFirmware = await RequireRuntimeAuthorizationAsync(
                    opened,
                    stop.Token).ConfigureAwait(false);
                // A firmware version that differs from the completed submission stops the return
                // before any correction or position command is sent.
                if (physicalFirmware != context.FirmwareVersion)
                    throw new CC3DProtocolException(
                        "The connected firmware differs from the completed submission.");
                CC3DAppliedCorrection.Require(
                    context.DevicePath,
                    context.Plan,
                    physicalFirmware);
                await RequireIdleBeforeConfigurationAsync(
                    opened,
                    stop.Token).ConfigureAwait(false);
                await RequireEmptyCorrectionPoolAsync(
                    opened,
                    false,
                    stop.Token).ConfigureAwait(false);
                if (context.InputSafetyCheck != null)
                    await sourceTransport.CheckInputsAsync(stop.Token).ConfigureAwait(false);
                ThrowIfStopped(stop.Token);
                // From here control is owned, so the finally block must write optical dark even if
                // the move fails.
                controlOwner = true;
                safetyFailures.Owned = true;
                lock (_activeGate)
                {
                    _activeControlAllowed = true;
                }
                // Optics go dark before the move, so the galvo travels with no emission.
                await WriteOpticalDarkStrictAsync(opened, false).ConfigureAwait(false);
                // Inputs are checked before each position command only when the context supplied a
                // check.
                sourceTransport.CheckInputsBeforePosition =
                    context.InputSafetyCheck != null;
                await MoveDarkPositionAsync(
                    opened,
                    context.Origin,
                    context.Grid,
                    () => !stop.IsCancellationRequested,
                    audit,
                    context.XyOnly
                        ? "idle_galvo_center_confirmed"
                        : "between_submission_origin_confirmed",
                    stop.Token,
                    context.XyOnly,
                    false).ConfigureAwait(false);
                ThrowIfStopped(stop.Token);
            }
            catch (Exception ex)
            {
                failure = ex;
                // A failure after the transport was created invalidates the applied correction. A
                // cancellation or the transport's own verified input rejection does not.
                if (opened != null &&
                    !(ex is OperationCanceledException) &&
                    !ReferenceEquals(ex, sourceTransport?.VerifiedInputRejection))
                    CC3DAppliedCorrection.Invalidate(context.DevicePath);
            }
            finally
            {
                // Waits with CancellationToken.None so that cancellation cannot skip the cleanup.
                await _shutdownGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
                try
                {
                    if (controlOwner)
                        try
                        {
                            await WriteOpticalDarkStrictAsync(
                                opened,
                                failure != null && !context.XyOnly).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            safetyFailures.RecordCleanup(ex);
                        }
                    if (failure == null)
                        try
                        {
                            // A stop requested after the last check inside the try still turns a
                            // completed move into a failure.
                            ThrowIfStopped(stop.Token);
                        }
                        catch (Exception ex)
                        {
                            failure = ex;
                        }
                    lock (_activeGate)
                    {
                        // Another run may have replaced the active state since this one began. The
                        // state is reset only while it still belongs to this stop.
                        if (ReferenceEquals(_activeStop, stop))
                        {
                            _activeTransport = null;
                            _activeStop = null;
                            _activeListSession = null;
                            _activeControlAllowed = false;
                            _activeConcurrentRotary = false;
                        }
                    }
                    try
                    {
                        opened?.Dispose();
                    }
                    catch (Exception ex)
                    {
                        safetyFailures.RecordCleanup(ex);
                    }
                    try
                    {
                        deviceLock?.Dispose();
                    }
                    catch (Exception ex)
                    {
                        safetyFailures.RecordCleanup(ex);
                    }
                    try
                    {
                        externalOwner?.Dispose();
                    }
                    catch (Exception ex)
                    {
                        safetyFailures.RecordCleanup(ex);
                    }
                }
                finally
                {
                    _shutdownGate.Release();
                }
                // A non-null result means a cleanup or stop step failed, so the applied correction
                // can no longer be trusted for this device.
                var stopFailure = safetyFailures.CreateException();
                if (stopFailure != null)
                {
                    CC3DAppliedCorrection.Invalidate(context.DevicePath);
                    if (failure == null)
                    {
                        failure = stopFailure;
                    }
                    else
                    {
                        // The original failure stays the primary exception. The stop failure is
                        // attached to it under a data key.
                        failure.Data["CC3D.Optical.StopFailure"] = stopFailure;
                    }
                }
            }
            if (failure != null)
            {
                // A cleanup failure flagged by the optical position layer also invalidates the
                // applied correction.
                if (failure.Data.Contains("CC3D.OpticalPosition.CleanupFailure"))
                    CC3DAppliedCorrection.Invalidate(context.DevicePath);
                // Rethrows with the original stack trace.
                ExceptionDispatchInfo.Capture(failure).Throw();
            }
            return true;
        }
    }
}
