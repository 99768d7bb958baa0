/*
 * Prepares optical focus for a relief mark and reports whether marking may start. First the
 * request's lease must authorize runtime configuration, and the current focus runtime is pinned.
 * The code then takes a baseline inspection and follows one of two paths: for model-world height
 * it prepares a model start, otherwise it captures or moves to a fixed height. After each await it
 * re-checks that the host still holds the same runtime, that the identity is unchanged and that
 * the command is confirmed. Any mismatch throws "Changed". The in-progress runtime, cancellation
 * source and stop failure live in shared fields that other members of the partial class read.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Common;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.Relief;

public sealed partial class ReliefMarkPanelViewModel
{
    /// <summary>
    /// A non-null expectedRuntime makes the call abort if the host has swapped runtimes.
    /// restoreHeightMm replaces the capture with a move to that height, and expectedIdentity must
    /// match the baseline inspection.
    /// </summary>
    private async Task<bool> _CaptureOpticalFocusAsync(
        ReliefMarkRequest request,
        IReliefOpticalFocusRuntime? expectedRuntime,
        CancellationToken ct,
        double? restoreHeightMm = null,
        CrystalOpticalFocusIdentity? expectedIdentity = null)
    {
        var _opticalLease = request.OpticalOperationLease;
        if (!_OpticalActionAllowed(_opticalLease)
            || !LaserOperationLaunchGate.TryAuthorizeCurrentLease(
                _opticalLease, LaserOperationCapability.RuntimeConfigure, out _))
            return false;
        var runtime = ReliefOpticalFocusHost.Current;
        // This early exit happens before any shared field is set, so the in-progress state seen by
        // others is left as it was.
        if (expectedRuntime is not null && !ReferenceEquals(runtime, expectedRuntime))
        {
            _SetOpticalStatus("Changed");
            return false;
        }
        // The source is linked and stored in _opticalMoveCts, so either the caller's token or
        // cancelling that field stops every await below.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            // Only a call without an expected runtime clears an earlier stop failure. Otherwise
            // that failure survives and forces a false result at the end.
            if (expectedRuntime is null) _opticalStopFailure = null;
            _opticalPreparingRuntime = runtime;
            _opticalMoveCts = cts;
            _RaiseOpticalState();
            var ready = false;
            var moveStartedFromSnapshot = false;
            // In model-world mode the height is derived from the model, so the code skips both
            // capture and move. A restore height overrides this and takes the fixed-height path.
            var hasPendingModelHeight = request.OpticalHeightMode == ReliefOpticalHeightMode.ModelWorld
                                        && !restoreHeightMm.HasValue;
            try
            {
                try
                {
                    // This inspection is taken before any await and fixes the identity baseline
                    // that every later check compares against.
                    var take = _InspectOptical(_opticalLease, hasPendingModelHeight);
                    var currentIdentity = _OpticalIdentity(take);
                    if (!ReferenceEquals(runtime, ReliefOpticalFocusHost.Current)
                        || (expectedIdentity is not null && currentIdentity != expectedIdentity))
                        throw new InvalidOperationException(OpticalFocusText.T("Changed"));
                    if (hasPendingModelHeight)
                    {
                        await runtime!
                            .PrepareModelMarkStartAsync(cts.Token, _opticalLease);
                        cts.Token.ThrowIfCancellationRequested();
                        var confirmedModel = _InspectOptical(_opticalLease, true);
                        if (!ReferenceEquals(runtime, ReliefOpticalFocusHost.Current)
                            || _OpticalIdentity(confirmedModel) != currentIdentity)
                            throw new InvalidOperationException(OpticalFocusText.T("Changed"));
                        // The request is stamped with the confirmed identity and command revision.
                        // The anchor height is nulled because no fixed height applies, and
                        // readiness is left to the gate check.
                        request.ExpectedOpticalIdentity = currentIdentity;
                        request.OpticalCommandRevision = confirmedModel.CommandRevision;
                        request.OpticalAnchorHeightMm = null;
                        ready = CheckOpticalFocusBeforeMark(request);
                    }
                    else
                    {
                        double targetHeightMm;
                        if (restoreHeightMm is null)
                        {
                            await runtime!
                                .PrepareMarkStartAsync(cts.Token, _opticalLease);
                            cts.Token.ThrowIfCancellationRequested();
                            var snapshot = await runtime.CaptureCurrentAsync(cts.Token, _opticalLease);
                            cts.Token.ThrowIfCancellationRequested();
                            if (!ReferenceEquals(runtime, ReliefOpticalFocusHost.Current)
                                || !_UsableOpticalSnapshot(snapshot)
                                || !snapshot.CommandConfirmed
                                || !double.IsFinite(snapshot.HeightMm)
                                || _OpticalIdentity(snapshot) != currentIdentity)
                                throw new InvalidOperationException(OpticalFocusText.T("Changed"));
                            // The captured snapshot replaces the baseline, and its height becomes
                            // the target. Because restoreHeightMm is null here, the move block
                            // below is skipped.
                            take = snapshot;
                            targetHeightMm = snapshot.HeightMm;
                        }
                        else
                        {
                            targetHeightMm = restoreHeightMm.Value;
                        }

                        // A move is made only when restoring and the current reading is
                        // unconfirmed or at a different height. For example, a confirmed 12.0 with
                        // restore 12.0 needs no move, while restore 15.0 moves.
                        if (restoreHeightMm is not null
                            && (!take.CommandConfirmed || !_SameOpticalHeight(take.HeightMm, targetHeightMm)))
                        {
                            // The flag is set before the move so that both catch blocks invalidate
                            // the runtime, whose position may then be unknown.
                            moveStartedFromSnapshot = true;
                            _SetOpticalStatus("Preparing");
                            var move = await runtime!.MoveToAsync(
                                targetHeightMm, cts.Token, _opticalLease);
                            cts.Token.ThrowIfCancellationRequested();
                            if (!ReferenceEquals(runtime, ReliefOpticalFocusHost.Current)
                                || !_UsableOpticalSnapshot(move)
                                || !move.CommandConfirmed
                                || _OpticalIdentity(move) != currentIdentity
                                || !_SameOpticalHeight(move.HeightMm, targetHeightMm))
                                throw new InvalidOperationException(OpticalFocusText.T("Changed"));
                            // A fresh inspection must report the move's own command revision,
                            // which shows that no other command ran after the move.
                            var fresh = _InspectOptical(_opticalLease, false);
                            if (!fresh.CommandConfirmed
                                || _OpticalIdentity(fresh) != currentIdentity
                                || fresh.CommandRevision != move.CommandRevision
                                || !_SameOpticalHeight(fresh.HeightMm, targetHeightMm))
                                throw new InvalidOperationException(OpticalFocusText.T("Changed"));
                        }

                        cts.Token.ThrowIfCancellationRequested();
                        // The gate check must fill the request's expected identity and anchor
                        // height, and both must match this run's identity and target height.
                        if (!ReferenceEquals(runtime, ReliefOpticalFocusHost.Current)
                            || !CheckOpticalFocusBeforeMark(request)
                            || request.ExpectedOpticalIdentity != currentIdentity
                            || request.OpticalAnchorHeightMm is not double gateHeightMm
                            || !_SameOpticalHeight(gateHeightMm, targetHeightMm))
                            throw new InvalidOperationException(OpticalFocusText.T("Changed"));
                        OpticalTargetHeightMm = targetHeightMm;
                        ready = true;
                    }
                }
                catch (OperationCanceledException ex)
                {
                    // Each cancellation is classified by the cleanup-failure entries in the
                    // exception's Data. A start-position reason string is tested first, then a
                    // capture or idle-recovery cleanup exception; if neither is present the status
                    // becomes plain "Stopped".
                    if (moveStartedFromSnapshot) runtime?.Invalidate();
                    _ClearOpticalSurface();
                    if (ex.Data["CC3D.OpticalPosition.CleanupFailure"] is string startReason
                        && !string.IsNullOrWhiteSpace(startReason))
                    {
                        // ??= keeps the first recorded stop failure, so an earlier, more specific
                        // cause is not overwritten.
                        _opticalStopFailure ??= new InvalidOperationException(
                            OpticalFocusText.T("StartCleanupFailed"), ex);
                        HardwareRuntimeLog.Write(
                            "Relief.OpticalStartCleanupFailed",
                            data: new Dictionary<string, object?>
                            {
                                ["Stage"] = "StartPositionCleanup",
                                ["CC3D.OpticalPosition.CleanupFailure"] = startReason
                            },
                            exception: ex);
                    }
                    else if ((ex.Data["CC3D.OpticalCapture.CleanupFailure"]
                              ?? ex.Data["CC3D.IdleRecovery.CleanupFailure"]) is Exception cleanup)
                    {
                        _opticalStopFailure ??= new InvalidOperationException(
                            OpticalFocusText.T("StartCleanupFailed"), ex);
                        HardwareRuntimeLog.Write(
                            "Relief.OpticalCaptureCleanupFailed",
                            data: new Dictionary<string, object?>
                            {
                                ["Stage"] = "StartCaptureCleanup"
                            },
                            exception: cleanup);
                    }
                    else _SetOpticalStatus("Stopped");
                }
                catch (Exception ex)
                {
                    // Every other exception, including the "Changed" mismatches, is logged with
                    // the stage it reached and ends in the "Failed" status.
                    if (moveStartedFromSnapshot) runtime?.Invalidate();
                    HardwareRuntimeLog.Write(
                        "Relief.OpticalStartFailed",
                        data: new Dictionary<string, object?>
                        {
                            ["Stage"] = moveStartedFromSnapshot ? "StartPosition" : "StartInspect"
                        },
                        exception: ex);
                    _ClearOpticalSurface();
                    _SetOpticalStatus("Failed", OperatorErrorText.Format(ex));
                }
            }
            finally
            {
                // The stop drain runs on every outcome, including success, and a failure it
                // records overrides the status shown.
                await _DrainOpticalStopAsync(runtime);
                if (_opticalStopFailure is not null)
                    _SetOpticalStatus("Failed", OperatorErrorText.Format(_opticalStopFailure));
                // The shared fields are cleared only while they still hold this call's source, so
                // a newer preparation that replaced them keeps its state.
                if (ReferenceEquals(_opticalMoveCts, cts))
                {
                    _opticalMoveCts = null; _opticalPreparingRuntime = null;
                }
                _RaiseOpticalState();
            }
            // A stop or cancel that arrives after readiness was reached still turns the result
            // false.
            return ready && !cts.IsCancellationRequested && _opticalStopFailure is null;
        }
        finally { cts.Dispose(); }
    }
}
