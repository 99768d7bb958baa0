/*
 * Runs rotary CC3D marking jobs: it opens a session through the current output service, prepares
 * the axis (or optical-only output), and then runs a caller delegate with that session and its
 * owner exposed through async-local values. The marking helpers read those values to submit pen
 * groups, move the axis by relative pulse counts between segments, and report the collected output
 * attribution once the last submission completes. Segments whose tracks carry enabled layer IO are
 * split per IO source and driven through LayerIoSequence, which begins and ends each layer on the
 * board. A snapshot of track controls is taken so that edits made mid-job stop it. Static fields
 * guarded by a lock record the last started session, so StopFor and ClearIfCurrent can cancel it
 * from another flow.
 */
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis;

/// <summary>Rotary CC3D 输出上下文。 / Rotary context for CC3D output.</summary>
public static class RotaryCc3dOutputHost
{
    /// <summary>
    /// Set once the session is open and read by Session, so marking calls made from inside the run
    /// delegate's async flow find it; cleared again in the finally block.
    /// </summary>
    static readonly AsyncLocal<IRotaryCc3dSession?> Ambient = new();
    /// <summary>
    /// Owner of the ambient session; the marking helpers cast it to ExtensionAxisMarkController to
    /// reset LastOpticalSubmissionHadOutput and to read the rotary driver.
    /// </summary>
    static readonly AsyncLocal<object?> AmbientOwner = new();

    /// <summary>
    /// Guards _owner, _stop and _active. Unlike the async-local values, these are shared by all
    /// threads, so cancel requests from outside the running flow can reach the session.
    /// </summary>
    static readonly object Gate = new();
    /// <summary>
    /// Registered after each successful open; a later session overwrites all three fields, and a
    /// session clears them only while _active still refers to it.
    /// </summary>
    static object? _owner;
    static CancellationTokenSource? _stop;
    static IRotaryCc3dSession? _active;

    /// <summary>
    /// Service that opens sessions; RunBatchSessionAsync throws the localized unavailable error
    /// when it is null.
    /// </summary>
    public static IRotaryCc3dOutput? Current { get; set; }
    internal static IRotaryCc3dSession? Session => Ambient.Value;
    internal static object? CurrentOwner => AmbientOwner.Value;

    /// <summary>
    /// Acts only when host is the same reference as Current, including null matching null. It
    /// cancels the registered session's linked token under the lock and then drops the service.
    /// </summary>
    public static void ClearIfCurrent(IRotaryCc3dOutput? host)
    {
        if (!ReferenceEquals(Current, host)) return;
        lock (Gate) _stop?.Cancel();
        Current = null;
    }

    /// <summary>
    /// Any failure, including one from opening or stopping the session, invalidates the rotary
    /// driver's position when the owner is an ExtensionAxisMarkController, then rethrows.
    /// </summary>
    internal static async Task RunBatchAsync(object? owner, IDisposable lease,
        Func<CancellationToken, Task> run, CancellationToken ct)
    {
        try { await RotaryProductionLogRun.ExecuteAsync(owner, () => RunBatchSessionAsync(owner, lease, run, ct)); }
        catch { (owner as Core.ExtensionAxis.ExtensionAxisMarkController)?.RotaryDriver?.InvalidatePosition(); throw; }
    }

    /// <summary>
    /// Opens the session, registers it, prepares the board, runs the delegate and always stops the
    /// session. The outcome is reported to RotaryProductionLogRun at each stage.
    /// </summary>
    static async Task RunBatchSessionAsync(object? owner, IDisposable lease,
        Func<CancellationToken, Task> run, CancellationToken ct)
    {
        var host = Current ?? throw new InvalidOperationException(
            Resources.Localization.AxisSettingsText.T("RotaryCc3dServiceUnavailable"));
        // Cancelled by the caller's token or by StopFor/ClearIfCurrent through _stop; every later
        // board call in the batch uses this token.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        IRotaryCc3dSession session;
        // An open failure invalidates the position here before anything is registered, so the
        // shared fields are untouched.
        try { session = await host.OpenSessionAsync(lease, true, stop.Token); }
        catch { (owner as Core.ExtensionAxis.ExtensionAxisMarkController)?.RotaryDriver?.InvalidatePosition(); throw; }
        // The declaration sits before the try/finally, so the cleanup observer is disposed only
        // after the finally block has run StopAsync.
        await using var cleanup = RotaryProductionLogRun.ObserveSessionCleanup(session);
        // Registration happens only after a successful open; StopFor cannot reach this batch
        // before that point.
        lock (Gate)
        {
            _owner = owner;
            _stop = stop;
            _active = session;
        }
        Ambient.Value = session;
        AmbientOwner.Value = owner;
        try
        {
            try
            {
                // Optical-only masters never write an axis trajectory; still ask the
                // board to start its selected optical job before cancellation probes.
                object? contextIdentity;
                // Owners that are not ExtensionAxisMarkController skip all preparation and go
                // straight to the delegate.
                if ((owner as Core.ExtensionAxis.ExtensionAxisMarkController) is { } controller)
                {
                    // The connection identity is captured before preparing, so a reconnect during
                    // preparation is detected below; a null identity is rejected at once.
                    contextIdentity = session.ConnectionIdentity ?? throw new InvalidOperationException(
                        Resources.Localization.AxisSettingsText.T("RotaryCc3dStateChanged"));
                    // Only a ProjectMarkController with UseExtensionAxis false is optical-only;
                    // every other controller gets its axis configuration prepared.
                    bool opticalOnly = owner is Core.ExtensionAxis.ProjectMarkController project
                        && !project.UseExtensionAxis;
                    try
                    {
                        if (opticalOnly) await session.PrepareOpticalOnlyAsync(stop.Token);
                        else await session.PrepareAxisAsync(controller.AxisConfiguration, stop.Token);
                    }
                    catch (Exception ex)
                    {
                        // Tags the exception with the failing stage for
                        // RotaryProductionLogRun.ObserveFailure; the same data key marks
                        // "SegmentMark" and "SegmentMove" failures later.
                        ex.Data["SOLROVIA.RotaryFailure.Stage"] = "Prepare";
                        throw;
                    }
                    stop.Token.ThrowIfCancellationRequested();
                    // A different connection identity after preparation means the board state
                    // cannot be trusted, so the batch fails before any output.
                    if (!Equals(contextIdentity, session.ConnectionIdentity))
                        throw new InvalidOperationException(Resources.Localization.AxisSettingsText.T("RotaryCc3dStateChanged"));
                    if (!opticalOnly)
                    {
                        var driver = controller.RotaryDriver as Cc3dRotaryAxisDriver;
                        if (driver is not null)
                        {
                            // When the driver reports that this session needs a new job reference,
                            // the controller re-establishes its rotary reference first; the driver
                            // then records the session as its reference.
                            if (driver.NeedsNewJobReference(session)) controller.EstablishCurrentRotaryReference();
                            driver.EstablishSessionReference(session);
                        }
                    }
                }
                // Receives the linked token, so StopFor and ClearIfCurrent cancel the marking
                // calls made inside it.
                await run(stop.Token);
            }
            catch (Exception ex)
            {
                // The failure is observed and the position invalidated before rethrowing;
                // RunBatchAsync invalidates again on the way out.
                RotaryProductionLogRun.ObserveFailure(ex);
                (owner as Core.ExtensionAxis.ExtensionAxisMarkController)?.RotaryDriver?.InvalidatePosition();
                throw;
            }
        }
        finally
        {
            // Records cancellation whenever the linked token was cancelled, even if the delegate
            // finished without throwing.
            if (stop.IsCancellationRequested) RotaryProductionLogRun.ObserveCancellation();
            // Ambient values are cleared before stopping, so no marking call in this flow can use
            // a session that is shutting down.
            Ambient.Value = null;
            AmbientOwner.Value = null;
            try
            {
                // Runs after success and after failure alike. An exception thrown here replaces
                // any exception already propagating from the try block.
                await session.StopAsync();
            }
            catch (Exception ex)
            {
                RotaryProductionLogRun.ObserveCleanupFailure(ex);
                throw;
            }
            finally
            {
                // Clears the shared fields only while they still belong to this session, so a
                // newer session that replaced them keeps its own registration.
                lock (Gate)
                    if (ReferenceEquals(_active, session))
                    {
                        _active = null;
                        _owner = null;
                        _stop = null;
                    }
            }
        }
    }

    public static void StopFor(object? owner)
    {
        lock (Gate)
        {
            // A null owner, or any owner other than the registered one by reference, is ignored;
            // the cancel happens under the lock so _stop cannot be swapped between the check and
            // the call.
            if (owner is null || !ReferenceEquals(owner, _owner)) return;
            _stop?.Cancel();
        }
    }

    /// <summary>
    /// Prepares the auto-text history for the compiled output before anything is sent.
    /// Failures other than cancellation are wrapped in a <see cref="HistoryPreflightException"/>.
    /// </summary>
    internal static async Task PrepareHistoryAsync(
        Core.Laser.AutoTextMarkingState? state,
        Func<Task<Core.Laser.MarkOutputAttribution?>> compile,
        CancellationToken ct)
    {
        try
        {
            // With no state, or no output history, the compile delegate is never called.
            if (state is null || !state.HasOutputHistory) return;
            var output = await compile();
            if (output is null)
                throw new InvalidOperationException("The compiled rotary output is missing auto-text attribution.");
            // PrepareOutputHistory runs on the thread pool with the same token. A null compile
            // result becomes an error above and is wrapped like any other non-cancel failure.
            await Task.Run(() => state.PrepareOutputHistory(output, ct), ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new HistoryPreflightException(ex);
        }
    }

    /// <summary>Preparation failure sentinel.</summary>
    internal sealed class HistoryPreflightException : InvalidOperationException
    {
        /// <summary>
        /// Keeps the cause's message and nests the cause as the inner exception.
        /// </summary>
        public HistoryPreflightException(Exception cause) : base(cause.Message, cause) { }
    }

    /// <summary>
    /// Marks one list of groups with the ambient session. Groups with layer IO go through the layer
    /// path as a single segment; the rest go through a history preflight, optional positioning and
    /// one MarkWithOutputAsync call.
    /// </summary>
    internal static async Task<bool> MarkAsync(IReadOnlyList<Core.Laser.TELVIBEXPenGroup> groups,
        CancellationToken ct, Core.Laser.AutoTextMarkingState? autoTextState = null,
        Action<Core.Laser.MarkOutputAttribution?>? completedOutput = null,
        LayerIoSequence? layerIo = null, bool completesLayer = true,
        Func<CancellationToken, Task>? positionBeforeOutput = null,
        Action? submissionCompleted = null)
    {
        var session = Session ?? throw new InvalidOperationException(
            Resources.Localization.AxisSettingsText.T("RotaryCc3dSessionRequired"));
        var controller = CurrentOwner as Core.ExtensionAxis.ExtensionAxisMarkController;
        // Reset before submitting; it becomes true only from a completion callback, so it reflects
        // this submission alone.
        if (controller is not null) controller.LastOpticalSubmissionHadOutput = false;
        // The layer path is taken when the caller passes a sequence or any track has enabled layer
        // IO. It receives a null axis configuration, a null move callback and surfaceFocus false.
        if (layerIo is not null || HasLayerIo(groups))
            return await MarkSegmentsWithLayerIoAsync([new TELVIBEX.Laser.Protocol.SegmentedRotaryMarkSegment
            { Groups = [.. groups] }], null, null, null, ct, false, autoTextState,
                output =>
                {
                    if (controller is not null) controller.LastOpticalSubmissionHadOutput = true;
                    completedOutput?.Invoke(output);
                }, layerIo, completesLayer, positionBeforeOutput, submissionCompleted);
        // Attribution is compiled and the history prepared before anything is sent; cancellation
        // is then checked once more before positioning and output.
        await PrepareHistoryAsync(autoTextState, () => session.CompileOutputAttributionAsync(groups, ct), ct);
        ct.ThrowIfCancellationRequested();
        if (positionBeforeOutput is not null) await positionBeforeOutput(ct);
        // On completion the flag is set, the attribution forwarded, and only then is
        // submissionCompleted raised.
        return await session.MarkWithOutputAsync(groups, ct, output =>
        {
            if (controller is not null) controller.LastOpticalSubmissionHadOutput = true;
            completedOutput?.Invoke(output);
            submissionCompleted?.Invoke();
        });
    }

    /// <summary>
    /// True only when some track's LayerIoSource settings report IsEnabled; a null list, group,
    /// track list, track, source or settings counts as no layer IO.
    /// </summary>
    internal static bool HasLayerIo(IReadOnlyList<Core.Laser.TELVIBEXPenGroup>? groups) =>
        groups?.Any(group => group?.Tracks?.Any(track => track?.LayerIoSource?.Settings?.IsEnabled == true) == true)
        ?? false;

    /// <summary>
    /// The same list serves as both the submission stream and the validation set, with no ordered
    /// plan.
    /// </summary>
    internal static Task<bool> MarkSegmentsAsync(IReadOnlyList<TELVIBEX.Laser.Protocol.SegmentedRotaryMarkSegment> segments,
        Core.ExtensionAxis.ExtensionAxisConfig config, Action<double> onMoveCommitted,
        CancellationToken ct, bool surfaceFocus = false,
        Core.Laser.AutoTextMarkingState? autoTextState = null,
        Action<Core.Laser.MarkOutputAttribution?>? completedOutput = null)
        => MarkSegmentsCoreAsync(segments, segments, null, config, onMoveCommitted, ct,
            surfaceFocus, autoTextState, completedOutput);

    /// <summary>
    /// Submissions are enumerated from the plan with the token, validation uses the plan's
    /// ValidationSegments, and the plan is passed on for control checks only when IsOrdered.
    /// </summary>
    internal static Task<bool> MarkSegmentsAsync(TELVIBEX.Laser.Protocol.RotarySurfaceExecutionPlan plan,
        Core.ExtensionAxis.ExtensionAxisConfig config, Action<double> onMoveCommitted,
        CancellationToken ct, bool surfaceFocus = false,
        Core.Laser.AutoTextMarkingState? autoTextState = null,
        Action<Core.Laser.MarkOutputAttribution?>? completedOutput = null)
        => MarkSegmentsCoreAsync(plan.Enumerate(ct), plan.ValidationSegments,
            plan.IsOrdered ? plan : null, config, onMoveCommitted, ct, surfaceFocus,
            autoTextState, completedOutput);

    /// <summary>
    /// Returns false for an empty set, when nothing exposes outside surface focus, or when a mark
    /// call returns false; otherwise returns whether any segment exposes. Moves are sent after each
    /// segment only when something exposes.
    /// </summary>
    static async Task<bool> MarkSegmentsCoreAsync(
        IEnumerable<TELVIBEX.Laser.Protocol.SegmentedRotaryMarkSegment> submissions,
        IReadOnlyList<TELVIBEX.Laser.Protocol.SegmentedRotaryMarkSegment> segments,
        TELVIBEX.Laser.Protocol.RotarySurfaceExecutionPlan? orderedPlan,
        Core.ExtensionAxis.ExtensionAxisConfig config, Action<double> onMoveCommitted,
        CancellationToken ct, bool surfaceFocus = false,
        Core.Laser.AutoTextMarkingState? autoTextState = null,
        Action<Core.Laser.MarkOutputAttribution?>? completedOutput = null)
    {
        var session = Session ?? throw new InvalidOperationException(
            Resources.Localization.AxisSettingsText.T("RotaryCc3dSessionRequired"));
        if (segments is null || segments.Count == 0) return false;
        // A marking segment must have groups and a motion-only segment must have none, and every
        // MoveAfterDegrees must be finite; the angle is checked only once the shape check passes.
        foreach (var segment in segments)
            if (segment is null || (!segment.MotionOnly && (segment.Groups is null || segment.Groups.Count == 0))
                || (segment.MotionOnly && segment.Groups?.Count > 0))
                throw new InvalidOperationException(Resources.Localization.AxisSettingsText.T("RotaryCc3dEmptySegment"));
            else if (!double.IsFinite(segment.MoveAfterDegrees))
                throw new InvalidOperationException(Resources.Localization.AxisSettingsText.T("RotaryCc3dInvalidAngle"));
        var controller = CurrentOwner as Core.ExtensionAxis.ExtensionAxisMarkController;
        if (controller is not null) controller.LastOpticalSubmissionHadOutput = false;
        var originalCompleted = completedOutput;
        // Wraps the caller's callback so the controller flag is set before the caller sees the
        // attribution; the layer path receives the wrapped version too.
        completedOutput = output =>
        {
            if (controller is not null) controller.LastOpticalSubmissionHadOutput = true;
            originalCompleted?.Invoke(output);
        };
        // If any segment has layer IO, the whole set is handed to the layer path without the
        // checks below.
        if (segments.Any(segment => HasLayerIo(segment.Groups)))
            return await MarkSegmentsWithLayerIoAsync(segments, orderedPlan,
                config, onMoveCommitted, ct, surfaceFocus, autoTextState, completedOutput);
        orderedPlan?.ValidateControls(ct);
        bool hasExposure = segments.Any(HasOpticalExposure);
        if (surfaceFocus)
        {
            // Under surface focus, input-wait and output-write tracks are rejected even when
            // nothing exposes.
            if (segments.Where(s => s.Groups is not null).SelectMany(s => s.Groups!)
                .Where(g => g?.Tracks is not null).SelectMany(g => g!.Tracks)
                .Any(t => t?.IsInputWait == true || t?.IsOutputWrite == true))
                throw new NotSupportedException("CC3D IO tracks require an explicit IO mapping.");
        }
        else if (!hasExposure) return false;
        // Each marking segment without exposure is an error, unless surface focus is on and all
        // its tracks are delay-only. For example, a delay-only segment is rejected without surface
        // focus.
        if (segments.Any(t => !t.MotionOnly && !HasOpticalExposure(t) && (!surfaceFocus
            || !t.Groups!.All(g => g?.Tracks?.All(track => track?.IsDelayOnly == true) == true))))
            throw new InvalidOperationException(Resources.Localization.AxisSettingsText.T("RotaryCc3dEmptySegment"));
        // Surface focus is prepared only when something exposes, from the ordered plan when one
        // exists.
        if (surfaceFocus && hasExposure)
        {
            if (orderedPlan is null)
                await session.PrepareSurfaceFocusAsync(segments, ct);
            else
                await session.PrepareSurfaceFocusAsync(orderedPlan, ct);
            ct.ThrowIfCancellationRequested();
        }
        // Only exposing segments are compiled for the history preflight.
        if (hasExposure) await PrepareHistoryAsync(autoTextState,
            () => CompileHistoryAsync(session, segments, surfaceFocus, HasOpticalExposure, ct), ct);
        // Counts down once per marking submission; the completion callback fires when it reaches
        // zero.
        long remaining = orderedPlan?.SubmissionCount
            ?? segments.LongCount(segment => !segment.MotionOnly);
        Core.Laser.MarkOutputAttribution.Collector completed = new();
        bool outputKnown = true;
        // The driver's commanded angle and pulse position seed the move math; without a
        // Cc3dRotaryAxisDriver both start at zero.
        var probe = (AmbientOwner.Value as Core.ExtensionAxis.ExtensionAxisMarkController)
            ?.RotaryDriver as Cc3dRotaryAxisDriver;
        // desiredAngle sums requested moves relative to startAngle. Each move converts the
        // absolute target and subtracts the last confirmed target, so rounding does not build up:
        // if targets convert to 100 and then 205 pulses, the second move sends 105.
        double startAngle = probe?.CommandAngleDegrees ?? 0, desiredAngle = 0;
        long confirmedPulses = probe?.PositionPulses ?? 0;
        foreach (var segment in submissions)
        {
            ct.ThrowIfCancellationRequested();
            if (!segment.MotionOnly)
                orderedPlan?.ValidateControlTemplate(segment.Groups!);
            // Under surface focus, a non-exposing marking segment (delay-only by the check above)
            // only waits out its delays and counts as a submission, with no board call.
            bool checkpointThisSegment = surfaceFocus && !segment.MotionOnly && !HasOpticalExposure(segment);
            if (checkpointThisSegment)
            {
                foreach (var track in segment.Groups!.SelectMany(group => group.Tracks))
                    if (track.DelayMs > 0) await Task.Delay(track.DelayMs, ct);
                CountSubmission();
            }
            else if (!segment.MotionOnly)
            {
                try
                {
                    // A false result stops the loop at once, with no later moves and no completion
                    // callback.
                    if (!await session.MarkWithOutputAsync(segment.Groups!, ct, output =>
                    {
                        // Once any submission reports null attribution, the final report is null
                        // instead of a partial capture.
                        outputKnown &= output is not null;
                        completed.AddOutput(output);
                        CountSubmission();
                    }))
                        return false;
                }
                catch (Exception ex)
                {
                    ex.Data["SOLROVIA.RotaryFailure.Stage"] = "SegmentMark";
                    throw;
                }
            }
            ct.ThrowIfCancellationRequested();
            // Without exposure (reachable only under surface focus) the axis is never moved.
            if (!hasExposure) continue;
            double requested = segment.MoveAfterDegrees;
            if (!double.IsFinite(requested))
                throw new InvalidOperationException(Resources.Localization.AxisSettingsText.T("RotaryCc3dInvalidAngle"));
            // Near-zero moves are skipped and leave desiredAngle unchanged.
            if (Math.Abs(requested) < 1e-12) continue;
            desiredAngle += requested;
            long targetPulses = Cc3dRotaryAxisDriver.AngleToPulses(config, startAngle + desiredAngle);
            // An out-of-range difference throws OverflowException instead of wrapping.
            long pulses = checked(targetPulses - confirmedPulses);
            try
            {
                // The sign is flipped only for the board command; confirmedPulses stays in
                // uninverted units.
                await session.MoveRelativePulsesAsync(config, config.InvertDirection ? -pulses : pulses, ct);
            }
            catch (Exception ex)
            {
                // After a failed move the axis position is unknown, so the driver position is
                // invalidated before rethrowing.
                ex.Data["SOLROVIA.RotaryFailure.Stage"] = "SegmentMove";
                (AmbientOwner.Value as Core.ExtensionAxis.ExtensionAxisMarkController)?.RotaryDriver?.InvalidatePosition();
                throw;
            }
            // The confirmed target advances only after the board accepted the move.
            confirmedPulses = targetPulses;
            // Reports the requested degrees for this segment, not the angle implied by the pulse
            // count.
            onMoveCommitted?.Invoke(requested);
        }
        return hasExposure;

        void CountSubmission()
        {
            // Fires the caller's callback once, when the last counted submission completes, and
            // only if something exposes.
            if (--remaining == 0 && hasExposure)
                completedOutput?.Invoke(outputKnown ? completed.Capture() : null);
        }
    }

    static async Task<Core.Laser.MarkOutputAttribution?> CompileHistoryAsync(
        IRotaryCc3dSession session,
        IReadOnlyList<TELVIBEX.Laser.Protocol.SegmentedRotaryMarkSegment> segments,
        bool surfaceFocus, Func<TELVIBEX.Laser.Protocol.SegmentedRotaryMarkSegment, bool> include,
        CancellationToken ct)
    {
        // Under surface focus the attribution prepared by PrepareSurfaceFocusAsync is used as is.
        if (surfaceFocus) return session.PreparedSurfaceOutputAttribution;
        var prepared = new Core.Laser.MarkOutputAttribution.Collector();
        foreach (var segment in segments.Where(include))
        {
            var output = await session.CompileOutputAttributionAsync(segment.Groups!, ct);
            // One missing attribution makes the whole result null, which PrepareHistoryAsync turns
            // into a preflight failure.
            if (output is null) return null;
            prepared.AddOutput(output);
        }
        return prepared.Capture();
    }

    /// <summary>
    /// Uses the plan's geometry test, whereas HasOpticalExposure inspects track flags and point
    /// counts.
    /// </summary>
    static bool HasLayerExposure(TELVIBEX.Laser.Protocol.SegmentedRotaryMarkSegment segment) =>
        !segment.MotionOnly
        && TELVIBEX.Laser.Protocol.RotarySurfaceExecutionPlan.HasGeometry(segment.Groups);

    /// <summary>Creates and validates one exact-order sequence for the supplied templates.</summary>
    internal static LayerIoSequence? PrepareLayerIoSequence(
        IEnumerable<IReadOnlyList<Core.Laser.TELVIBEXPenGroup>> templates, CancellationToken ct)
    {
        // Templates are materialized once; without layer IO no sequence is built, and building one
        // needs an ambient session.
        var tracks = templates.ToArray();
        return tracks.Any(HasLayerIo) ? new LayerIoSequence(tracks, ct) : null;
    }

    static Action CaptureLayerControls(IEnumerable<IReadOnlyList<Core.Laser.TELVIBEXPenGroup>> templates)
    {
        // Snapshots each distinct template list: its group references, each group's engraving
        // stage and a LayerControl per track. The returned delegate compares the live lists
        // against this snapshot.
        var frozen = templates.Distinct().Select(groups =>
            (groups, tracks: groups.Select(g => (g, g.EngravingStage,
                g.Tracks.Select(LayerControl.Capture).ToArray())).ToArray())).ToArray();
        return () =>
        {
            foreach (var template in frozen)
            {
                // Group count, group identity, stage, track count and every captured track control
                // must still match, or the job stops.
                if (template.groups.Count != template.tracks.Length)
                    throw new InvalidOperationException("Rotary layer template order changed.");
                for (int i = 0; i < template.tracks.Length; i++)
                {
                    var expected = template.tracks[i];
                    var owner = template.groups[i];
                    if (!ReferenceEquals(expected.g, owner) || owner.EngravingStage != expected.EngravingStage
                        || owner.Tracks.Count != expected.Item3.Length)
                        throw new InvalidOperationException("Rotary layer template ownership changed.");
                    for (int j = 0; j < expected.Item3.Length; j++)
                        if (owner.Tracks[j] is not { } track || !expected.Item3[j].Matches(track))
                            throw new InvalidOperationException("Rotary layer controls changed after preparation.");
                }
            }
        };
    }

    /// <summary>
    /// Splits each marking segment into layer runs with LayerIoPlan.Partition and keeps the
    /// segment's move only on its last run. A 30° segment split into three runs becomes 0°, 0° and
    /// 30°.
    /// </summary>
    static IReadOnlyList<TELVIBEX.Laser.Protocol.SegmentedRotaryMarkSegment> PartitionRotaryLayers(
        IReadOnlyList<TELVIBEX.Laser.Protocol.SegmentedRotaryMarkSegment> segments,
        CancellationToken ct)
    {
        List<TELVIBEX.Laser.Protocol.SegmentedRotaryMarkSegment> result = [];
        foreach (var segment in segments)
        {
            ct.ThrowIfCancellationRequested();
            if (segment.MotionOnly) { result.Add(segment); continue; }
            var runs = Core.Laser.LayerIoPlan.Partition(segment.Groups!, ct);
            for (int i = 0; i < runs.Count; i++)
                result.Add(new()
                {
                    Groups = [.. runs[i].Groups],
                    Label = segment.Label,
                    MoveAfterDegrees = i + 1 == runs.Count ? segment.MoveAfterDegrees : 0,
                    EngravingStageIteration = segment.EngravingStageIteration
                });
        }
        return result;
    }

    /// <summary>
    /// Used when layers have conditional input: each accepted layer's attribution is compiled and
    /// added to the history just before output, with the same wrapping as PrepareHistoryAsync.
    /// </summary>
    static async Task PrepareAcceptedLayerHistoryAsync(
        Core.Laser.AutoTextMarkingState? state,
        IRotaryCc3dSession session,
        IReadOnlyList<Core.Laser.TELVIBEXPenGroup> groups,
        CancellationToken ct)
    {
        if (state?.HasOutputHistory != true) return;
        try
        {
            var output = await session.CompileOutputAttributionAsync(groups, ct);
            if (output is null)
                throw new InvalidOperationException("The accepted layer is missing output attribution.");
            await Task.Run(() => state.PrepareAdditionalOutputHistory(output, ct), ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new HistoryPreflightException(ex);
        }
    }

    /// <summary>
    /// Tracks which layer IO source is open on the board. EnterAsync begins a new layer when the
    /// source changes, BeforeAsync writes its pre-output step once, and CompleteAsync ends the last
    /// layer. Every call revalidates the session, the connection and the frozen templates.
    /// </summary>
    internal sealed class LayerIoSequence
    {
        readonly IRotaryCc3dSession _session;
        readonly object? _connection;
        readonly Action _validateTemplates;
        readonly HashSet<Core.Laser.LayerIoSource> _sources;
        Core.Laser.LayerIoSource? _current;
        /// <summary>
        /// _beforeWritten decides whether a layer must be ended; a layer that was entered but never
        /// output is not ended.
        /// </summary>
        bool _started, _accepted, _beforeWritten, _ended;

        /// <summary>
        /// True when any source's settings report input, which defers the history preflight to each
        /// accepted layer.
        /// </summary>
        internal bool HasConditionalInput => _sources.Any(source => source?.Settings?.HasInput == true);

        internal LayerIoSequence(
            IEnumerable<IReadOnlyList<Core.Laser.TELVIBEXPenGroup>> templates, CancellationToken ct)
        {
            _session = RotaryCc3dOutputHost.Session ?? throw new InvalidOperationException(
                Resources.Localization.AxisSettingsText.T("RotaryCc3dSessionRequired"));
            // Captured so Validate can detect a reconnect during the sequence.
            _connection = _session.ConnectionIdentity;
            var tracks = templates.ToArray();
            _validateTemplates = RotaryCc3dOutputHost.CaptureLayerControls(tracks);
            _sources = new([.. tracks.SelectMany(g => g).SelectMany(g => g.Tracks).Select(t => t.LayerIoSource)]);
            foreach (var source in _sources)
            {
                ct.ThrowIfCancellationRequested();
                // Each distinct source is validated with the session once, before any layer
                // starts.
                _session.ValidateLayerIo(source);
            }
        }

        internal void Validate(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            // Fails after CompleteAsync, when the ambient session is a different one, or when the
            // connection identity changed.
            if (_ended || !ReferenceEquals(RotaryCc3dOutputHost.Session, _session)
                || !object.Equals(_connection, _session.ConnectionIdentity))
                throw new InvalidOperationException(
                    Resources.Localization.AxisSettingsText.T("RotaryCc3dStateChanged"));
            _validateTemplates();
        }

        internal async Task<bool> EnterAsync(Core.Laser.LayerIoSource source, CancellationToken ct)
        {
            Validate(ct);
            if (!_sources.Contains(source))
                throw new InvalidOperationException("Rotary layer ownership changed.");
            // Entering the current source again returns the cached result without a board call.
            if (!_started || !ReferenceEquals(_current, source))
            {
                // The previous layer is ended only if its pre-output step was written.
                if (_started && _beforeWritten)
                    await _session.EndLayerIoAsync(_current!, ct);
                _current = source;
                _started = true;
                _beforeWritten = false;
                // The board decides whether this layer runs; false means it is skipped.
                _accepted = await _session.BeginLayerIoAsync(source, ct);
                // Revalidates after the board call, because the session or templates may have
                // changed while awaiting.
                Validate(ct);
            }
            return _accepted;
        }

        internal async Task BeforeAsync(CancellationToken ct)
        {
            Validate(ct);
            // Output for a skipped layer is refused; repeat calls for the same layer write
            // nothing.
            if (!_accepted) throw new InvalidOperationException("A skipped layer cannot start output.");
            if (_beforeWritten) return;
            await _session.BeforeLayerOutputAsync(_current!, ct);
            Validate(ct);
            _beforeWritten = true;
        }

        internal async Task CompleteAsync(CancellationToken ct)
        {
            Validate(ct);
            // Set before ending, so the sequence stays closed even if EndLayerIoAsync throws.
            _ended = true;
            if (_started && _beforeWritten)
                await _session.EndLayerIoAsync(_current!, ct);
        }
    }

    /// <summary>
    /// Immutable copy of one track's identity, stage, delay, input, output and layer IO settings,
    /// taken at preparation.
    /// </summary>
    sealed record LayerControl(Core.Laser.LaserTrack Track, Core.Laser.ObjectEngravingStageOccurrence? Stage,
        bool Delay, int DelayMs, bool Input, bool Prerequisite, ushort InputMask, ushort InputExpected,
        bool MessageEnabled, string? Message, int Timeout, bool Output, ushort OutputMask,
        bool OutputHigh, bool PulseMode, int PulseWidth, bool WholePort, ushort WholeValue,
        Core.Laser.LayerIoSource? Source)
    {
        internal static LayerControl Capture(Core.Laser.LaserTrack t) => new(t, t.EngravingStage,
            t.IsDelayOnly, t.DelayMs, t.IsInputWait, t.IsObjectPrerequisite, t.InputMask, t.InputExpected,
            t.InputMessageEnabled, t.InputMessage, t.InputTimeoutMs, t.IsOutputWrite, t.OutputMask,
            t.OutputHigh, t.OutputPulseMode, t.OutputPulseWidthMs, t.OutputWholePortMode,
            t.OutputWholeValue, t.LayerIoSource);
        /// <summary>
        /// The track must be the same instance and every captured field must equal the live value.
        /// </summary>
        internal bool Matches(Core.Laser.LaserTrack t) =>
            ReferenceEquals(Track, t) && Equals(Stage, t.EngravingStage)
            && Delay == t.IsDelayOnly && DelayMs == t.DelayMs
            && Input == t.IsInputWait && Prerequisite == t.IsObjectPrerequisite
            && InputMask == t.InputMask && InputExpected == t.InputExpected
            && MessageEnabled == t.InputMessageEnabled && Message == t.InputMessage
            && Timeout == t.InputTimeoutMs && Output == t.IsOutputWrite
            && OutputMask == t.OutputMask && OutputHigh == t.OutputHigh
            && PulseMode == t.OutputPulseMode && PulseWidth == t.OutputPulseWidthMs
            && WholePort == t.OutputWholePortMode && WholeValue == t.OutputWholeValue
            && Equals(Source, t.LayerIoSource);
    }

    /// <summary>
    /// True when a marking segment has a track that is not delay, input or output and has at least
    /// one point.
    /// </summary>
    internal static bool HasOpticalExposure(TELVIBEX.Laser.Protocol.SegmentedRotaryMarkSegment segment) =>
        !segment.MotionOnly && (segment.Groups?.Any(group => group?.Tracks?.Any(track =>
            track is not null && !track.IsDelayOnly && !track.IsInputWait && !track.IsOutputWrite
            && track.Points?.Count > 0) == true) ?? false);

    /// <summary>
    /// Marks layer-partitioned segments. Moves are deferred: requested angles accumulate and are
    /// sent just before the next exposing mark. Entered and skipped layers follow the board's
    /// decision, and the history is prepared either up front or per accepted layer.
    /// </summary>
    static async Task<bool> MarkSegmentsWithLayerIoAsync(
        IReadOnlyList<TELVIBEX.Laser.Protocol.SegmentedRotaryMarkSegment> originalSegments,
        TELVIBEX.Laser.Protocol.RotarySurfaceExecutionPlan? originalPlan,
        Core.ExtensionAxis.ExtensionAxisConfig config, Action<double> onMoveCommitted,
        CancellationToken ct, bool surfaceFocus,
        Core.Laser.AutoTextMarkingState? autoTextState,
        Action<Core.Laser.MarkOutputAttribution?>? completedOutput,
        LayerIoSequence? sequence = null, bool completesLayer = true,
        Func<CancellationToken, Task>? positionBeforeOutput = null,
        Action? submissionCompleted = null)
    {
        var session = Session ?? throw new InvalidOperationException(
            Resources.Localization.AxisSettingsText.T("RotaryCc3dSessionRequired"));
        var orderedPlan = originalPlan?.PartitionLayers(ct);
        // Partitions through the plan when one exists, otherwise through PartitionRotaryLayers;
        // the result is the validation set.
        var segments = orderedPlan?.ValidationSegments ?? PartitionRotaryLayers(originalSegments, ct);
        if (segments.Count == 0) return false;
        foreach (var segment in segments)
        {
            ct.ThrowIfCancellationRequested();
            if (!double.IsFinite(segment.MoveAfterDegrees))
                throw new InvalidOperationException(
                    Resources.Localization.AxisSettingsText.T("RotaryCc3dInvalidAngle"));
            if (segment.MotionOnly) continue;
            if (segment.Groups is not { Count: > 0 })
                throw new InvalidOperationException(
                    Resources.Localization.AxisSettingsText.T("RotaryCc3dEmptySegment"));
            var tracks = segment.Groups.SelectMany(group => group.Tracks).ToArray();
            if (tracks.Length == 0) throw new InvalidOperationException(
                Resources.Localization.AxisSettingsText.T("RotaryCc3dEmptySegment"));
            // Every track in a partition must share one source by reference; the source is checked
            // with the session before anything runs.
            var source = tracks[0].LayerIoSource;
            if (tracks.Any(track => !ReferenceEquals(track.LayerIoSource, source)))
                throw new InvalidOperationException("A rotary layer partition has mixed owners.");
            session.ValidateLayerIo(source);
            if (surfaceFocus && tracks.Any(track => track.IsInputWait || track.IsOutputWrite))
                throw new NotSupportedException("CC3D rotary IO tracks require an explicit IO mapping.");
            // A partition without geometry may contain only delay-only tracks.
            if (!HasLayerExposure(segment) && tracks.Any(track => !track.IsDelayOnly))
                throw new InvalidOperationException(Resources.Localization.AxisSettingsText.T("RotaryCc3dEmptySegment"));
        }
        // Reuses a caller-supplied sequence, for example one from PrepareLayerIoSequence, or
        // builds one from the partitioned templates.
        sequence ??= new(segments.Where(segment => !segment.MotionOnly).Select(segment => segment.Groups!), ct);
        // Freeze shared-layer state after every segment partition. A later mid-layer
        // edit is not written to the board partway through the job.
        var validateSubmission = CaptureLayerControls(segments.Where(segment => !segment.MotionOnly).Select(segment => segment.Groups!));
        // Checks the session, plan controls and frozen templates before any board call.
        ValidateAll();
        // Returns false with no layer begun when no partition has geometry.
        if (!segments.Any(HasLayerExposure)) return false;
        if (surfaceFocus)
        {
            if (orderedPlan is null) await session.PrepareSurfaceFocusAsync(segments, ct);
            else await session.PrepareSurfaceFocusAsync(orderedPlan, ct);
        }
        // Input segments do not know the needed future compiler inputs until their
        // prerequisite result opens, so their history is prepared at that same site below.
        bool conditionalInput = sequence.HasConditionalInput;
        // Without conditional input, every exposing partition's history is prepared before any
        // output.
        if (!conditionalInput)
            await PrepareHistoryAsync(autoTextState,
                () => CompileHistoryAsync(session, segments, surfaceFocus, HasLayerExposure, ct), ct);
        // Submissions come from the partitioned plan when one exists, otherwise from the
        // partitioned list.
        var submissionSegments = orderedPlan?.Enumerate(ct) ?? (IEnumerable<TELVIBEX.Laser.Protocol.SegmentedRotaryMarkSegment>)segments;
        long remaining = orderedPlan?.SubmissionCount ?? segments.LongCount(segment => !segment.MotionOnly);
        var completed = new Core.Laser.MarkOutputAttribution.Collector();
        // marked records that any mark completed; positioned makes positionBeforeOutput run at
        // most once per call.
        bool outputKnown = true, marked = false, positioned = false;
        var probe = (AmbientOwner.Value as Core.ExtensionAxis.ExtensionAxisMarkController)
            ?.RotaryDriver as Cc3dRotaryAxisDriver;
        // confirmedAngle holds the cumulative angle last sent to the board; the gap between
        // desiredAngle and it is the pending move.
        double startAngle = probe?.CommandAngleDegrees ?? 0, desiredAngle = 0, confirmedAngle = 0;
        long confirmedPulses = probe?.PositionPulses ?? 0;
        bool lastMotionOnly = false, layerEntered = false;
        foreach (var segment in submissionSegments)
        {
            ValidateAll();
            lastMotionOnly = segment.MotionOnly;
            // Motion-only segments only add to the pending angle; the board moves later.
            if (segment.MotionOnly)
            {
                desiredAngle += segment.MoveAfterDegrees;
                continue;
            }
            // Partitions were checked to have a single source, so the first track stands for all.
            var source = segment.Groups!.SelectMany(group => group.Tracks).First().LayerIoSource;
            bool accepted = await sequence.EnterAsync(source, ct);
            ValidateAll();
            layerEntered = accepted;
            if (!accepted)
            {
                // Under surface focus, a skipped partition with geometry is reported to the
                // session; its move still accumulates.
                if (surfaceFocus && HasLayerExposure(segment))
                    await session.SkipSurfaceSegmentAsync(segment.Groups!, ct);
                CountSubmission();
                desiredAngle += segment.MoveAfterDegrees;
                continue;
            }
            if (HasLayerExposure(segment))
            {
                if (conditionalInput)
                    await PrepareAcceptedLayerHistoryAsync(autoTextState,
                        session, segment.Groups!, ct);
                if (!positioned)
                {
                    // Programmed input windows should start only after the rotary
                    // axis has reached the mark position.
                    if (positionBeforeOutput is not null) await positionBeforeOutput(ct);
                    positioned = true;
                }
            }
            ValidateAll();
            // The pre-output step runs after positioning for both delay-only and exposing
            // partitions.
            await sequence.BeforeAsync(ct);
            if (!HasLayerExposure(segment))
            {
                // Delay-only tracks need no optical output.
                foreach (var track in segment.Groups!.SelectMany(group => group.Tracks))
                    if (track.DelayMs > 0) await Task.Delay(track.DelayMs, ct);
                CountSubmission();
            }
            else
            {
                // Sends the pending move so the axis reaches this partition's angle before
                // marking. For example, 10° from a skipped layer and 5° from a motion-only segment
                // are sent together as 15°.
                await CommitMoveAsync();
                ValidateAll();
                try
                {
                    if (!await session.MarkWithOutputAsync(segment.Groups!, ct, output =>
                    {
                        marked = true;
                        outputKnown &= output is not null;
                        completed.AddOutput(output);
                        CountSubmission();
                    }))
                        return false;
                }
                catch (Exception ex)
                {
                    ex.Data["SOLROVIA.RotaryFailure.Stage"] = "SegmentMark";
                    throw;
                }
            }
            desiredAngle += segment.MoveAfterDegrees;
        }
        // When completesLayer is false, the last layer stays open and the sequence is not closed.
        if (completesLayer) await sequence.CompleteAsync(ct);
        // A trailing move is sent only after some output, and only if the last segment was
        // motion-only or an accepted layer; a pending angle after a skipped final layer is not
        // sent.
        if (marked && (lastMotionOnly || layerEntered)) await CommitMoveAsync();
        // Returns true even when every layer was skipped.
        return true;

        void ValidateAll()
        {
            // Runs the four checks in order: cancellation, the sequence's session and templates,
            // the plan's controls, and this call's frozen partitions.
            ct.ThrowIfCancellationRequested();
            sequence!.Validate(ct);
            orderedPlan?.ValidateControls(ct);
            validateSubmission();
        }

        void CountSubmission()
        {
            if (--remaining != 0) return;
            // The attribution is reported only if something was marked; submissionCompleted fires
            // whenever the count reaches zero.
            if (marked) completedOutput?.Invoke(outputKnown ? completed.Capture() : null);
            submissionCompleted?.Invoke();
        }

        async Task CommitMoveAsync()
        {
            ct.ThrowIfCancellationRequested();
            // Moves by the pending angle since the last commit; the move callback receives this
            // delta, not per-segment values.
            double delta = desiredAngle - confirmedAngle;
            if (Math.Abs(delta) < 1e-12) return;
            long targetPulses = Cc3dRotaryAxisDriver.AngleToPulses(config, startAngle + desiredAngle);
            long pulses = checked(targetPulses - confirmedPulses);
            try
            {
                await session.MoveRelativePulsesAsync(config, config.InvertDirection ? -pulses : pulses, ct);
            }
            catch (Exception ex)
            {
                ex.Data["SOLROVIA.RotaryFailure.Stage"] = "SegmentMove";
                (CurrentOwner as Core.ExtensionAxis.ExtensionAxisMarkController)?.RotaryDriver?.InvalidatePosition();
                throw;
            }
            confirmedPulses = targetPulses;
            confirmedAngle = desiredAngle;
            onMoveCommitted?.Invoke(delta);
        }
    }
}
