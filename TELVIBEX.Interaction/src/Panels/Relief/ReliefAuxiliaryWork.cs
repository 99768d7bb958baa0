/*
 * Runs auxiliary marking through an IReliefAuxiliarySession. RunAsync obtains a lease through
 * LaserOperationLaunchGate and can repeat the groups, while RunFiniteWithLeaseAsync runs one
 * optical pass under a lease the caller already holds. Before opening a session, both reject an
 * output with a work area and an empty group list. Both report the session to an optional observer
 * while it is open, clear it afterwards, and stop the session after marking. The finite variant
 * runs every cleanup step even when earlier ones fail, then chooses which exception to surface.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Common;
using TELVIBEX.Core.Laser;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>
/// Runs auxiliary marking groups under a laser operation lease; the session is always
/// stopped and disposed afterwards.
/// </summary>
internal static class ReliefAuxiliaryWork
{
    internal static Task<bool> RunAsync(
        IReliefDynamicFocusOutput output,
        IReadOnlyList<TELVIBEXPenGroup> groups,
        bool repeat,
        CancellationToken ct,
        Action<IReliefAuxiliarySession?>? sessionChanged = null,
        ReliefFocusDrive focusDrive = ReliefFocusDrive.Legacy,
        double? opticalHeightMm = null,
        CrystalOpticalFocusIdentity? expectedIdentity = null)
    {
        ArgumentNullException.ThrowIfNull(output);
        // A work area is refused here, before any lease or session is taken.
        if (output.WorkArea.HasValue)
        {
            throw new InvalidOperationException(AxisSettingsText.T("AuxiliaryTilingUnsupported"));
        }
        if (groups is null || groups.Count == 0) throw new ArgumentException(nameof(groups));
        // An optical trial must be a single pass with a finite height and a valid identity; e.g.
        // repeat = true with Optical fails here.
        if (focusDrive == ReliefFocusDrive.Optical &&
            (repeat || opticalHeightMm is not { } height || !double.IsFinite(height) ||
             expectedIdentity?.IsValid != true))
        {
            throw new InvalidOperationException(
                "An optical focus trial must be finite and bound to its confirmed height and identity.");
        }

        return LaserOperationLaunchGate.TryRunWithLeaseAsync(
            "CC3D auxiliary marking", LaserOperationCapability.Auxiliary, async lease =>
        {
                ct.ThrowIfCancellationRequested();
                // await using disposes the session only after the finally below has stopped it and
                // cleared the observer.
                await using IReliefAuxiliarySession session = await output.OpenAuxiliarySessionAsync(
                    lease, focusDrive, opticalHeightMm, expectedIdentity, ct).ConfigureAwait(false);
                sessionChanged?.Invoke(session);
                try
                {
                    while (true)
                    {
                        ct.ThrowIfCancellationRequested();
                        // A false result from the mark becomes an exception, so the loop never
                        // continues after an incomplete mark.
                        if (!await session.ExecuteAsync(groups, ct).ConfigureAwait(false))
                        {
                            throw new InvalidOperationException(AxisSettingsText.T("AuxiliaryMarkFailed"));
                        }
                        if (!repeat) break;
                        // With repeat, passes are spaced by 100 ms, and the loop ends only through
                        // cancellation or failure; the delay also observes ct.
                        await Task.Delay(100, ct).ConfigureAwait(false);
                    }
                }
                finally
                {
                    // The observer is cleared even if stopping throws.
                    try { await session.StopAsync().ConfigureAwait(false); }
                    finally { sessionChanged?.Invoke(null); }
                }
        });
    }

    /// <summary>
    /// Runs one finite optical trial under the caller's lease, then stops and disposes
    /// the session it opened.
    /// </summary>
    internal static async Task RunFiniteWithLeaseAsync(
        IReliefDynamicFocusOutput output,
        IReadOnlyList<TELVIBEXPenGroup> groups,
        IDisposable lease,
        CancellationToken ct,
        Action<IReliefAuxiliarySession?>? sessionChanged,
        double height,
        CrystalOpticalFocusIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(output);
        if (output.WorkArea.HasValue)
        {
            throw new InvalidOperationException(AxisSettingsText.T("AuxiliaryTilingUnsupported"));
        }
        if (groups is null || groups.Count == 0) throw new ArgumentException(nameof(groups));
        // All three checks report the same message on failure; the lease must pass the gate's
        // authorization for auxiliary work.
        if (!double.IsFinite(height) || identity?.IsValid != true ||
            !LaserOperationLaunchGate.TryAuthorizeCurrentLease(
                lease, LaserOperationCapability.Auxiliary, out _))
        {
            throw new InvalidOperationException(OpticalFocusText.T("Changed"));
        }
        ct.ThrowIfCancellationRequested();
        IReliefAuxiliarySession session = await output.OpenAuxiliarySessionAsync(
            lease, ReliefFocusDrive.Optical, height, identity, ct).ConfigureAwait(false);
        // execution holds the marking failure, and cleanup holds the first failure from stop,
        // observer reset or dispose; later cleanup failures are attached to that first one's Data.
        Exception? execution = null;
        Exception? cleanup = null;
        try
        {
            sessionChanged?.Invoke(session);
            ct.ThrowIfCancellationRequested();
            if (!await session.ExecuteAsync(groups, ct).ConfigureAwait(false))
            {
                throw new InvalidOperationException(AxisSettingsText.T("AuxiliaryMarkFailed"));
            }
        }
        catch (Exception ex) { execution = ex; }
        // Each cleanup step sits in its own try, so stop, observer reset and dispose all run
        // whatever failed before them.
        try { await session.StopAsync().ConfigureAwait(false); }
        catch (Exception ex) { cleanup = ex; }
        try { sessionChanged?.Invoke(null); }
        catch (Exception ex)
        {
            if (cleanup is null) cleanup = ex;
            else cleanup.Data["Relief.Auxiliary.ObserverFailure"] = ex;
        }
        try { await session.DisposeAsync().ConfigureAwait(false); }
        catch (Exception ex)
        {
            // The same exception instance can surface from more than one step, so it is never
            // attached to itself.
            if (cleanup is null) cleanup = ex;
            else if (!ReferenceEquals(cleanup, ex))
            {
                cleanup.Data["Relief.Auxiliary.DisposeFailure"] = ex;
            }
        }
        // A real marking failure is rethrown with the cleanup failure in its Data. If marking
        // succeeded or was cancelled, the cleanup failure is wrapped and thrown instead, with any
        // cancellation attached under ExecutionFailure.
        if (cleanup is not null)
        {
            if (execution is not null and not OperationCanceledException)
            {
                if (!ReferenceEquals(execution, cleanup))
                {
                    execution.Data["Relief.Auxiliary.CleanupFailure"] = cleanup;
                }
            }
            else
            {
                if (execution is not null && !ReferenceEquals(execution, cleanup))
                {
                    cleanup.Data["Relief.Auxiliary.ExecutionFailure"] = execution;
                }
                throw new InvalidOperationException(OpticalFocusText.T("StartCleanupFailed"), cleanup);
            }
        }
        // With no cleanup failure, the marking exception, cancellation included, is rethrown with
        // its original stack trace.
        if (execution is not null) ExceptionDispatchInfo.Capture(execution).Throw();
    }
}
