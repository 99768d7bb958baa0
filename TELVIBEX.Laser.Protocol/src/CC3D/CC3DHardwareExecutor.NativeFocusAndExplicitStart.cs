/*
 * Checks that a compiled CC3D trace's native multi-curve focus metadata matches its statements,
 * and runs the startup checks before an explicit start. ValidateNativeCurveFocus uses
 * IndexNativeCurveScopes to group statement indices by each focus event's group, track and pass.
 * It then rebuilds the expected focus prelude for every curve after the first and for the optional
 * return, while tracking the last commanded position. SameFramesAfterInitialBinding compares two
 * traces frame by frame, with FramesExceptInitialJump dropping the initial jump run from both.
 * PrepareExplicitStartAsync holds the correction channel and device lock, opens a fresh transport
 * on each attempt, and calls CheckExplicitStartCurrent between steps.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;

namespace TELVIBEX.Laser.Protocol.CC3D;

internal sealed partial class CC3DHardwareExecutor : IDisposable
{
    /// <summary>
    /// Returns false when the trace carries no native focus metadata at all, true when every check
    /// passes, and throws InvalidDataException in every other case. Partial metadata is an error
    /// rather than a false result.
    /// </summary>
    private static bool ValidateNativeCurveFocus(
        CC3DProtocolTraceDocument trace,
        CC3DCalibrationFocusSettings? focus)
    {
        // All four markers absent means the trace is not a native multi-curve job, so the caller
        // can take its other path.
        if (trace.NativeCalibrationCurveFocusEvents is null &&
            trace.NativeCalibrationFocusSpeedDacPerSecond is null &&
            trace.NativeCalibrationFocusDelayMicroseconds is null &&
            !trace.NativeCalibrationReturnFocusPreparation)
            return false;
        // From here on, the metadata must be complete, produced in this process, and must match
        // the caller's accepted speed and delay exactly. One missing piece rejects the whole
        // trace.
        if (!CC3DProtocolTraceExporter.WasCompiledInCurrentProcess(trace) ||
            trace.NativeCalibrationCurveFocusEvents is not { Count: > 0 } events ||
            trace.NativeCalibrationDotSourceSha256?.Length != 64 ||
            trace.NativeCalibrationFocusSpeedDacPerSecond is not { } speedFocus ||
            trace.NativeCalibrationFocusDelayMicroseconds is not { } settleFocus ||
            focus is null ||
            !focus.SpeedDacPerSecond.Equals(speedFocus) ||
            !focus.DelayMicroseconds.Equals(settleFocus))
        {
            throw new InvalidDataException("Native multi-curve focus requires the complete sealed curve events and the same accepted focus settings.");
        }

        var first = events[0];
        // The first curve uses the focus already reached by the initial calibration jump, so its S
        // value must equal that jump's end Z.
        if (first.FocusS != InitialCalibrationJumpEnd(trace).Z)
            throw new InvalidDataException("Native focus metadata does not cover the ordered pulse curves.");
        var scopes = IndexNativeCurveScopes(trace.Statements, events);
        // Position of the most recent fully specified pulse command. Each expected prelude starts
        // from it, so it must be updated in statement order.
        CC3DEncodedPosition current = new(
            trace.InitialXDac,
            trace.InitialYDac,
            trace.InitialZDac);
        // Null until the first event is processed, so the first rebuilt prelude is told there was
        // no earlier native focus.
        short? previousFocus = null;
        for (int eventIndex = 0; eventIndex < events.Count; eventIndex++)
        {
            var focusEvent = events[eventIndex];
            // Slice of statement indices belonging to this event's scope, taken from the
            // prefix-offset layout returned by IndexNativeCurveScopes.
            var indices = scopes.Indices.AsSpan(
                scopes.Starts[eventIndex],
                scopes.Starts[eventIndex + 1] - scopes.Starts[eventIndex]);
            // Counts the leading run of PointIndex -2 statements in the scope. These are the
            // curve's own focus movement and settling records.
            int redCount = 0;
            while (redCount < indices.Length &&
                   trace.Statements[indices[redCount]].PointIndex == -2)
                redCount++;
            // The first curve's focus is reached by the initial jump, so it may not carry its own
            // leading focus records.
            if (eventIndex == 0 && redCount != 0)
                throw new InvalidDataException("The first native focus event belongs to the runtime A1 preparation.");
            if (eventIndex > 0)
            {
                // Rebuilds the focus move from the current position to this curve's focus using
                // the frozen settings and a 500000 µs minimum settle. Both the record count and
                // every frame's bytes must match the leading run exactly.
                var expected = CC3DCalibrationFocusPrelude.Build(
                    current,
                    focusEvent.FocusS,
                    focus.SpeedDacPerSecond,
                    focus.DelayMicroseconds,
                    firstNativeEvent: false,
                    includeLeadingDwell: false,
                    zeroJumpBypass: trace.NativeCalibrationZeroJumpBypass ?? true,
                    minimumSettleMicroseconds: 500000,
                    previousNativeFocusS: previousFocus);
                if (redCount != expected.Records.Count)
                    throw new InvalidDataException("A native curve's focus movement or settling differs from its frozen focus policy.");
                for (int redIndex = 0; redIndex < redCount; redIndex++)
                {
                    var statement = trace.Statements[indices[redIndex]];
                    if (!statement.FrameBytes.SequenceEqual(expected.Records[redIndex].Frame))
                        throw new InvalidDataException("A native curve's focus movement or settling differs from its frozen focus policy.");
                }
            }
            // The initial jump records may sit at a Z other than the first focus, so they are
            // exempted from the Z check below for the first event only.
            var firstBoundaryMarks = eventIndex == 0
                ? InitialCalibrationJumpRecords(trace)
                : Array.Empty<CC3DProtocolStatement>();
            for (int statementIndex = 0; statementIndex < indices.Length; statementIndex++)
            {
                var statement = trace.Statements[indices[statementIndex]];
                // A PointIndex -2 record after the leading run, or a pulse after it at a Z other
                // than the declared focus, means focus changed mid-curve without its event.
                bool scopedFocusChange = statement.PointIndex == -2 &&
                    statementIndex >= redCount;
                if (scopedFocusChange ||
                    ((statement.Opcode is 0x31 or 0x3C or 0x3E) &&
                     statementIndex >= redCount &&
                     !firstBoundaryMarks.Contains(statement) &&
                     statement.ZDac != focusEvent.FocusS))
                {
                    throw new InvalidDataException(
                        "A native dot curve changed focus without its declared curve-start event.");
                }
                // Only pulses with X, Y and Z all present move the tracked position. Statements
                // with a missing axis leave it unchanged.
                if (statement.Opcode is 0x31 or 0x3C or 0x3E &&
                    statement.XDac is { } pulseX &&
                    statement.YDac is { } pulseY &&
                    statement.ZDac is { } pulseZ)
                {
                    current = new CC3DEncodedPosition(
                        X: pulseX,
                        Y: pulseY,
                        Z: pulseZ);
                }
            }
            previousFocus = focusEvent.FocusS;
        }
        var returnTarget = trace.NativeCalibrationReturnTarget;
        // PointIndex -3 marks the statements of the return focus preparation.
        var returnPreparation = trace.Statements
            .Where(statement => statement.PointIndex == -3)
            .ToArray();
        // Index of the last 0x31 or 0x3E statement in the whole trace, or -1 if there is none.
        // Return preparation must come strictly after it.
        int lastMark = trace.Statements.FindLastIndex(
            static statement => statement.Opcode is 0x31 or 0x3E);
        if (trace.NativeCalibrationReturnFocusPreparation)
        {
            if (returnTarget is null)
                throw new InvalidDataException("Native return focus requires its explicitly frozen Home target.");
            // Same rebuild as the per-curve prelude, but aimed at the Home target's Z and starting
            // from the position left by the last curve.
            var expected = CC3DCalibrationFocusPrelude.Build(
                current,
                returnTarget.Z,
                focus.SpeedDacPerSecond,
                focus.DelayMicroseconds,
                firstNativeEvent: false,
                includeLeadingDwell: false,
                zeroJumpBypass: trace.NativeCalibrationZeroJumpBypass ?? true,
                minimumSettleMicroseconds: 500000,
                previousNativeFocusS: previousFocus);
            // The preparation must match the rebuilt records in count and bytes, carry no group,
            // track or pass, never have the laser explicitly on, and come after the last mark.
            if (returnPreparation.Length != expected.Records.Count ||
                returnPreparation.Any(statement =>
                    statement.GroupIndex is not null ||
                    statement.TrackIndex is not null ||
                    statement.PassIndex is not null ||
                    statement.LaserOn == true ||
                    trace.Statements.IndexOf(statement) <= lastMark) ||
                returnPreparation.Where((_, index) =>
                    !returnPreparation[index].FrameBytes.SequenceEqual(
                        expected.Records[index].Frame)).Any())
            {
                throw new InvalidDataException("The native return focus movement or settling differs from its frozen policy.");
            }
            // Later checks compare against the position after the return focus move, not the last
            // pulse.
            current = expected.FinalCommandPosition;
        }
        else if (returnPreparation.Length != 0)
        {
            throw new InvalidDataException("This native path did not declare a return focus preparation event.");
        }
        // Pulse statements outside any group, excluding return preparation, form the dark tail
        // leading back to the return target.
        var unscoped = trace.Statements
            .Where(statement => statement.Opcode is 0x31 or 0x3C or 0x3E &&
                statement.GroupIndex is null &&
                !returnPreparation.Contains(statement))
            .ToArray();
        if (returnTarget is null && unscoped.Length != 0)
            throw new InvalidDataException("Unscoped native movement requires its explicitly frozen dark return target.");
        if (returnTarget is not null)
        {
            if (unscoped.Length == 0)
            {
                // With no dark tail, the return can only be skipped under the declared zero-jump
                // bypass, and only when the current command position already equals the target.
                if (trace.NativeCalibrationZeroJumpBypass != true ||
                    current.X != returnTarget.X ||
                    current.Y != returnTarget.Y ||
                    current.Z != returnTarget.Z)
                {
                    throw new InvalidDataException("A native dark return may only be omitted by the declared equal-command zero-jump policy.");
                }
            }
            else
            {
                var final = unscoped[^1];
                // The tail must follow the return preparation when one exists, otherwise the last
                // mark.
                int lastPreparation = returnPreparation.Length == 0
                    ? lastMark
                    : trace.Statements.IndexOf(returnPreparation[^1]);
                // Every tail statement must be a laser-off 0x3C jump with no track, pass or point.
                // The last one must hit the target in both DAC and source millimetre coordinates.
                if (unscoped.Any(statement =>
                        statement.Opcode != 0x3C ||
                        statement.LaserOn != false ||
                        statement.TrackIndex is not null ||
                        statement.PassIndex is not null ||
                        statement.PointIndex is not null ||
                        trace.Statements.IndexOf(statement) <= lastPreparation) ||
                    final.XDac != returnTarget.X ||
                    final.YDac != returnTarget.Y ||
                    final.ZDac != returnTarget.Z ||
                    final.SourceXMm != returnTarget.XMm ||
                    final.SourceYMm != returnTarget.YMm ||
                    final.SourceZMm != returnTarget.ZMm)
                {
                    throw new InvalidDataException("The native job's dark tail differs from its explicitly frozen return target.");
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Builds a prefix-offset index: Indices lists statement positions grouped by event, and the
    /// statements of event i occupy Indices[Starts[i]..Starts[i+1]]. It also checks that the first
    /// 0x31 or 0x3E mark of each scope appears in event order.
    /// </summary>
    internal static (int[] Starts, int[] Indices) IndexNativeCurveScopes(
        IReadOnlyList<CC3DProtocolStatement> statements,
        IReadOnlyList<CC3DNativeCalibrationCurveFocusEvent> events)
    {
        var scopeToEvent = new Dictionary<(int? Group, int? Track, int? Pass), int>(events.Count);
        var counts = new int[events.Count];
        var complete = new bool[events.Count];
        for (int index = 0; index < events.Count; index++)
        {
            var focusEvent = events[index];
            // Rejects negative indices and any two events that share a scope. A null index passes
            // the negative check and takes part in the key as null.
            if (focusEvent.GroupIndex < 0 || focusEvent.TrackIndex < 0 ||
                focusEvent.PassIndex < 0 ||
                !scopeToEvent.TryAdd(
                    (focusEvent.GroupIndex, focusEvent.TrackIndex, focusEvent.PassIndex),
                    index))
            {
                throw new InvalidDataException("Native focus metadata does not cover the ordered pulse curves.");
            }
        }
        int completeCount = 0;
        foreach (var statement in statements)
        {
            bool hasCurve = scopeToEvent.TryGetValue(
                (
                    statement.GroupIndex,
                    statement.TrackIndex,
                    statement.PassIndex
                ),
                out int curveIndex);
            // A mark must belong to a known scope. If that scope has not yet had a mark, it must
            // be exactly the next event in order. For example, with events A and B, a mark in B
            // before any in A throws.
            if (statement.Opcode is 0x31 or 0x3E)
            {
                if (!hasCurve || (!complete[curveIndex] && curveIndex != completeCount))
                    throw new InvalidDataException("Native focus metadata does not cover the ordered pulse curves.");
                if (!complete[curveIndex])
                {
                    complete[curveIndex] = true;
                    completeCount++;
                }
            }
            // All statements of a scope are counted, not only marks, so the slices include jumps
            // and focus records.
            if (hasCurve)
                counts[curveIndex]++;
        }
        // Each event must own at least one 0x31 or 0x3E mark.
        if (completeCount != events.Count)
            throw new InvalidDataException("Native focus metadata does not cover the ordered pulse curves.");
        // Running sums of the counts. For example, counts 2 and 3 give Starts 0, 2, 5 and an
        // Indices array of 5.
        var starts = new int[events.Count + 1];
        for (int index = 0; index < events.Count; index++)
            starts[index + 1] = checked(starts[index] + counts[index]);
        var result = new int[starts[^1]];
        // Counts are reused as per-event write cursors for the fill pass.
        Array.Clear(counts);
        for (int index = 0; index < statements.Count; index++)
        {
            var statement = statements[index];
            if (!scopeToEvent.TryGetValue(
                (
                    statement.GroupIndex,
                    statement.TrackIndex,
                    statement.PassIndex
                ),
                out int curveIndex))
                continue;
            // Statements are filled in trace order, so each event's slice stays in ascending
            // statement order.
            result[starts[curveIndex] + counts[curveIndex]++] = index;
        }
        return (starts, result);
    }

    /// <summary>
    /// True only when both traces yield the same number of statements after removing their initial
    /// jump run, with identical frame bytes at each position.
    /// </summary>
    private static bool SameFramesAfterInitialBinding(
        CC3DProtocolTraceDocument original,
        CC3DProtocolTraceDocument bound)
    {
        using var left = FramesExceptInitialJump(original).GetEnumerator();
        using var right = FramesExceptInitialJump(bound).GetEnumerator();
        while (left.MoveNext())
        {
            if (!right.MoveNext() ||
                !left.Current.FrameBytes.SequenceEqual(right.Current.FrameBytes))
            {
                return false;
            }
        }
        // Any statement left in the bound trace means the lengths differ.
        return !right.MoveNext();
    }

    /// <summary>
    /// Yields every statement except the run of 0x3C statements that starts at the initial jump and
    /// shares its group, track, pass and point. If that jump is not found by reference, nothing is
    /// skipped.
    /// </summary>
    private static IEnumerable<CC3DProtocolStatement> FramesExceptInitialJump(
        CC3DProtocolTraceDocument trace)
    {
        var first = InitialCalibrationJump(trace);
        bool started = false;
        bool done = false;
        foreach (var statement in trace.Statements)
        {
            if (ReferenceEquals(statement, first))
                started = true;
            // Skipping stops at the first statement after the start that breaks the run. Later
            // matching jumps are yielded.
            if (started && !done &&
                statement.Opcode == 0x3C &&
                statement.GroupIndex == first.GroupIndex &&
                statement.TrackIndex == first.TrackIndex &&
                statement.PassIndex == first.PassIndex &&
                statement.PointIndex == first.PointIndex)
            {
                continue;
            }
            if (started)
                done = true;
            yield return statement;
        }
    }

    /// <summary>
    /// Runs the pre-start device checks under the correction channel and firmware device lock, and
    /// reports the idle status through observed. A first attempt that fails on a read or on an
    /// initializing device is retried once after 250 ms. All other failures are rethrown.
    /// </summary>
    internal static async Task PrepareExplicitStartAsync(
        string path,
        Func<ICC3DUsbTransport> factory,
        Func<bool> connectionCurrent,
        Action<CC3DSummaryStatus> observed,
        IDisposable lease,
        Func<ushort, bool> inputCheck,
        CC3DStartRecovery? recovery,
        CancellationToken ct,
        Action<uint>? inputsObserved = null)
    {
        CheckExplicitStartCurrent(connectionCurrent, lease, ct);
        using var channel = await CC3DAppliedCorrection.AcquireAsync(path, ct, true).ConfigureAwait(false);
        CC3DFirmwareDeviceLock? device =
            await CC3DFirmwareDeviceLock.AcquireAsync(path, TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
        try
        {
            // The recovery boundary is entered once, before any attempt, and the same result is
            // passed to both attempts.
            bool firstBoundary = recovery?.TryEnterBoundary() == true;
            for (int attempt = 0; ; attempt++)
            {
                if (attempt > 0)
                    await Task.Delay(250, ct).ConfigureAwait(false);
                CheckExplicitStartCurrent(connectionCurrent, lease, ct);
                // A new transport is created for every attempt and disposed when that attempt
                // ends.
                using var transport = factory()
                    ?? throw new InvalidOperationException("CC3D transport is unavailable.");
                // Set by PrepareNewOperationAsync through its callback. Once true, a failure must
                // send an abort before rethrowing.
                bool owned = false;
                try
                {
                    if (!await transport.OpenAsync(path, ct).ConfigureAwait(false))
                        throw new IOException("Unable to open the CC3D USB transport for startup checks.");
                    await DrainInitialRepliesAsync(transport, ct).ConfigureAwait(false);
                    await RequireRuntimeAuthorizationAsync(transport, ct).ConfigureAwait(false);
                    await CheckIdleRecoveryInputsAsync(
                        transport,
                        lease,
                        inputCheck,
                        () => CheckExplicitStartCurrent(connectionCurrent, lease, ct),
                        ct,
                        inputsObserved).ConfigureAwait(false);
                    await PrepareNewOperationAsync(
                        transport,
                        recovery,
                        c => Task.Run(() => CheckExplicitStartCurrent(connectionCurrent, lease, c), c),
                        () => owned = true,
                        ct: ct,
                        knownFirstBoundary: firstBoundary).ConfigureAwait(false);
                    await RequireEmptyCorrectionPoolAsync(transport, false, ct).ConfigureAwait(false);
                    await CheckIdleRecoveryInputsAsync(
                        transport,
                        lease,
                        inputCheck,
                        () => CheckExplicitStartCurrent(connectionCurrent, lease, ct),
                        ct,
                        inputsObserved).ConfigureAwait(false);
                    var observation = await RequireIdleBeforeConfigurationAsync(transport, ct).ConfigureAwait(false);
                    CheckExplicitStartCurrent(connectionCurrent, lease, ct);
                    observed?.Invoke(observation);
                    if (attempt > 0)
                        TELVIBEX.Core.Diagnostics.HardwareRuntimeLog.Write("CC3D.StartCheck.Recovered");
                    return;
                }
                catch (Exception ex)
                {
                    if (owned)
                    {
                        try
                        {
                            // CancellationToken.None lets the abort still be sent when ct has
                            // already been cancelled.
                            await transport.WriteEp2Async(
                                Frame(CC3DOpcode.Abort, W().I16(0)),
                                CancellationToken.None).ConfigureAwait(false);
                        }
                        catch (Exception cleanup)
                        {
                            // A cleanup failure is attached to the original exception under two
                            // keys, so the original error is still the one rethrown.
                            ex.Data["CC3D.IdleRecovery.CleanupFailure"] = cleanup;
                            ex.Data["CC3D.Optical.StopFailure"] = cleanup;
                            TELVIBEX.Core.Diagnostics.HardwareRuntimeLog.Write(
                                "CC3D.IdleRecovery.CleanupFailed",
                                exception: cleanup);
                        }
                        throw;
                    }
                    bool readFailure = IsStartupReadFailure(ex);
                    // Only attempt 0 may retry, so there are at most two attempts.
                    if (attempt == 0 && (readFailure ||
                        ex.Data["CC3D.Preparation.Initializing"] is true))
                    {
                        CheckExplicitStartCurrent(connectionCurrent, lease, ct);
                        TELVIBEX.Core.Diagnostics.HardwareRuntimeLog.Write(
                            "CC3D.StartCheck.Rechecking", exception: ex);
                        continue;
                    }
                    if (readFailure)
                        ex.Data["CC3D.Preparation.ReadFailed"] = true;
                    throw;
                }
            }
        }
        finally
        {
            device?.Dispose();
        }
    }

    /// <summary>
    /// Timeouts and I/O errors count as read failures, except CC3DListSessionException.
    /// </summary>
    private static bool IsStartupReadFailure(Exception error)
        => error is TimeoutException ||
           (error is IOException && error is not CC3DListSessionException);

    /// <summary>
    /// Throws when ct is cancelled, when the connection has changed, or when the lease no longer
    /// authorizes either Hardware or Timing capability.
    /// </summary>
    private static void CheckExplicitStartCurrent(
        Func<bool> connectionCurrent,
        IDisposable lease,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!connectionCurrent.Invoke())
            throw new InvalidOperationException("板卡连接已改变，本次操作已取消。");
        CancellationToken _;
        if (!TELVIBEX.Common.LaserOperationLaunchGate.TryAuthorizeCurrentLease(
                lease,
                TELVIBEX.Common.LaserOperationCapability.Hardware,
                out _) &&
            !TELVIBEX.Common.LaserOperationLaunchGate.TryAuthorizeCurrentLease(
                lease,
                TELVIBEX.Common.LaserOperationCapability.Timing,
                out _))
        {
            throw new OperationCanceledException(
                "The explicit CC3D start lease is no longer current.",
                ct);
        }
        // Cancellation is checked again because it may have been requested during the connection
        // and lease checks.
        ct.ThrowIfCancellationRequested();
    }
}
