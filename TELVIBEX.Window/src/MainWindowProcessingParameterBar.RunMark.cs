/*
 * Runs one marking job from start to finish across the selected laser boards, then returns the
 * boards and the shared run state to idle. It flags the boards busy and waits the start delay. It
 * then either sends one prebuilt continuous job to a single board, or loops over rounds. Each
 * round marks through a normal 3D executor, a multi-head CC3D session, a stitched or plain
 * multi-board coordinator, or one board service. Results feed lifetime statistics, copy and pass
 * counters, production logs and pipeline diagnostics. The nested finally blocks then finish the
 * run, release the launch lease, park galvos, restore the red light, dispose the run, drop its
 * active claim and may queue a restart, in that order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Hardware;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;
using SOLROVIA.CalibrationBench;

namespace TELVIBEX.Window
{
    public partial class MainWindowProcessingParameterBar : System.Windows.Controls.UserControl { 
/// <summary>
/// The incoming continuousAtClick only seeds continuousLoop; once the start delay is over, the loop
/// flag is recomputed from the repeat plan or the checkbox. Prebuilt penGroups, their statistics
/// and their auto text / auto rotate states are optional and travel together. multiHeadCc3dSession
/// is only consulted on the normal 3D round path.
/// </summary>
private async System.Threading.Tasks.Task RunMarkAsync(MarkRunContext run, IReadOnlyList<Body> bodies, bool continuousAtClick, bool hasDynamicAutoText, bool hasAutoRotateHatch, MultiHeadLayout multiHeadLayout,
            bool normalThreeDOutput, ConfigParametersSettings cfgSnap,
            EngravingRepeatPlan? repeatPlan, List<TELVIBEXPenGroup>? penGroups, MarkBuildStatistics? penGroupsStatistics, Model? repeatDocument,
            AutoTextMarkingState? penGroupsAutoTextState, AutoRotateHatchMarkingState? penGroupsAutoRotateState, MainWindow.Cc3dMultiHeadSession? multiHeadCc3dSession)
        {MainWindowProcessingParameterBar c = this;
            // Both generations are captured before any await. A restart queued during this run is
            // then replayed with the values seen when the run began, and QueueMarkRestart at the
            // very end can compare them with later values.
            long markGeneration = ManualCalibrationSessionScope.Generation;
            long markRestartGeneration = Volatile.Read(in _markRestartGeneration);
            IReadOnlyList<LaserBoardConnection> targets = run.Targets;
            MarkPipelineTimingLog.Write(run.DiagnosticId, "Started", "Mark.Run", data: new Dictionary<string, object?>
            {
                ["runId"] = run.Id,
                ["bodyCount"] = bodies.Count,
                ["boardCount"] = targets.Count,
                ["continuousAtClick"] = continuousAtClick,
                ["hasDynamicAutoText"] = hasDynamicAutoText,
                ["hasAutoRotateHatch"] = hasAutoRotateHatch,
                ["multiHeadOperationMode"] = multiHeadLayout?.OperationMode.ToString() ?? "None"
            });
            // Every target is flagged busy before the first await. The innermost finally clears
            // the flag on each target one by one, whatever way the run ends.
            foreach (LaserBoardConnection target in targets)
            {
                target.Service.MarkLoopBusy = true;
            }
            // The first target's service is the board used for single-board rounds, the continuous
            // session and the red-light restart, so targets must hold at least one board.
            ILaserHardwareService svc = targets[0].Service;
            bool multi = targets.Count > 1;
            bool multiHead = multiHeadLayout is not null;
            // This single token governs the start delay, the round loop, the inter-round delay,
            // the end delay and the cancellation filters in the catch clauses.
            CancellationToken ct = run.LoopCts.Token;
            // Set only when BeginContinuousMarking was actually called, so the finally calls
            // EndContinuousMarking and the galvo park only for a session this run opened.
            bool longContinuousMarkingSessionStarted = false;
            bool didAnyMark = false;
            bool continuousLoop = continuousAtClick;
            // markRunFailed decides the success value passed to BeginFinishingAsync, the final
            // logged status and whether a queued restart is replayed. markFailureStage keeps the
            // name of the stage that set it.
            bool markRunFailed = false;
            // These two flags are sticky across rounds: each round ORs its skip result in, and the
            // final status reports a stop or skip caused by either one.
            bool markStoppedByNoFieldContent = false;
            bool markStoppedByLayerConditions = false;
            string? markFailureStage = null;
            AutoTextMarkingState? sharedAutoTextState = null;
            // Assigned from the stored lifetime part count inside the try. The round path
            // increments it once per successful round and compares it with the target count.
            int lifetime;

            try
            {
                // A production log session exists only for normal 3D output outside a hardware
                // dark run. Every later use is null-conditional, so other outputs simply skip
                // logging.
                run.ProductionLog = normalThreeDOutput && !MarkPipelineTimingLog.IsHardwareDarkRun
                    ? new ProductionLogRunSession(CoreContext.Current)
                    : null;
                // The configured start delay is rounded and clamped at zero: 12.6 ms becomes 13
                // ms, and -5 ms becomes 0, which skips the wait. Cancelling during the wait
                // returns at once, and the outer finally blocks still run.
                int delayMs = (int)Math.Max(0, Math.Round(cfgSnap.StartMarkDelayMs));
                if (delayMs > 0)
                {
                    try
                    {
                        await Task.Delay(delayMs, ct);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }

                    // Count this base delay in the recorded total processing time.
                    _lifetimeStats.TotalProcessingTimeMs += delayMs;
                }

                // A repeat plan decides on its own: Count 3 gives a continuous loop, Count 1 gives
                // a single round. Without a plan, the checkbox state at this moment replaces
                // continuousAtClick.
                continuousLoop = repeatPlan is not null
                    ? repeatPlan.Count > 1
                    : c.ContinuousProcessing.IsChecked == true;
                _markTimerContinuousSession = continuousLoop;
                lifetime = _settings.LifetimePartCount;
                // Only a positive parsed total enables the target-count checks below. Both checks
                // also require LimitProcessingByTargetCount to be set.
                int targetByCount = ParseInt(c.TotalCount.Text);
                int completedRounds = 0;
                // The workpiece log starts counting from the current lifetime part count, and it
                // uses the same 3D and dark-run condition as the run log.
                ProductionLogWorkpieceSession? workpieceLog = normalThreeDOutput && !MarkPipelineTimingLog.IsHardwareDarkRun
                    ? new ProductionLogWorkpieceSession(CoreContext.Current, lifetime)
                    : null;

                // A long continuous session is opened only for a single board without normal 3D
                // output. Multi-board and 3D runs manage their own execution and are never wrapped
                // in this session.
                if (continuousLoop && !multi && !normalThreeDOutput)
                {
                    svc.BeginContinuousMarking();
                    longContinuousMarkingSessionStarted = true;
                }

                // Switch vector/point mode once before marking, judged per pen group
                // against the pens of the current document.
                PenConfigCollection? penCollection = CoreContext.Current?.Document?.Pens;
                // The ternary reduces to Any. For bodies on pens 1, 1 and 2, two groups are
                // tested, and if either counts as point mode the whole job runs in point mode.
                // This one config is shared by every non-3D execution below.
                TELVIBEXMarkingConfig? markingConfig = new()
                {
                    VectorPointMode = bodies.GroupBy(b => b.PenNumber).Any(group => IsPointModePenGroup(group, penCollection))
                        ? true
                        : false
                };

                #region continuousLoop
                // Continuous single-board marking without dynamic content: group the cut
                // paths once and repeat that same job for every copy.
                if (repeatPlan is null && continuousLoop &&
                    !hasDynamicAutoText && !hasAutoRotateHatch && !multi)
                {
                    // Supplied prebuilt groups are used as they are; otherwise they are built once
                    // here. Because nothing dynamic changes between copies, the same job can be
                    // repeated for the whole copy count.
                    List<TELVIBEXPenGroup>? prebuiltPenGroups = penGroups;
                    MarkBuildStatistics? continuousStatistics = penGroupsStatistics;
                    if (prebuiltPenGroups is null)
                    {
                        try
                        {
                            (prebuiltPenGroups, continuousStatistics) = BuildPenGroupsWithStatistics(
                                bodies,
                                cfgSnap.MaxSpeedMmPerS,
                                cfgSnap.MinSpeedMmPerS,
                                diagnosticId: run.DiagnosticId,
                                diagnosticStage: "Mark.BuildPenGroups.Continuous");
                        }
                        catch (InvalidOperationException planEx)
                        {
                            // A build error is shown to the operator and ends the run. The return
                            // still passes through all the finally blocks.
                            var w = System.Windows.Window.GetWindow(c);
                            HardwareNotification.Notify(OperatorErrorText.Format(planEx), HardwareEventLevel.Error, w);
                            return;
                        }
                        // An empty build means nothing can be marked, so the run ends with an
                        // error notice instead of sending an empty job.
                        if (prebuiltPenGroups.Count == 0)
                        {
                            var w = System.Windows.Window.GetWindow(c);
                            HardwareNotification.Notify(Tr.T("MW_NoMarkableTracks"), HardwareEventLevel.Error, w);
                            return;
                        }
                    }

                    // With the limit enabled, a target of 100 and a lifetime of 97, the cap is 3
                    // copies. A lifetime of 100 or more gives 0, and the next check ends the run
                    // before anything is sent. Without a limit, 0 is passed as the copy count.
                    int continuousCopyCap = cfgSnap.LimitProcessingByTargetCount && targetByCount > 0
                        ? Math.Max(0, targetByCount - lifetime)
                        : 0;
                    if (cfgSnap.LimitProcessingByTargetCount && targetByCount > 0 && continuousCopyCap == 0)
                    {
                        return;
                    }

                    // These locals are captured by the progress callback below and keep its
                    // running totals between calls.
                    TimeSpan lastCopyActiveElapsed = TimeSpan.Zero;
                    bool firstCopyTimed = true;
                    // The shared continuous-count fields are reset before _ccActive is raised, so
                    // DrainContinuousCount in the finally starts from this run's lifetime baseline
                    // with zero applied copies, passes and pending time.
                    _ccSessionBaseLifetime = lifetime;
                    _ccAppliedCopies = 0;
                    _ccAppliedPasses = 0;
                    Volatile.Write(ref _ccPendingProgress, null);
                    // Passes per copy turn copy counts into pass counts. For example, 3 passes per
                    // copy and 2 new copies add 6 passes.
                    int ccPassesPerCopy = MarkingPassCount.ForGroups(prebuiltPenGroups);
                    int ccReportedCopies = 0;
                    long ccReportedPasses = 0;
                    long ccReportedMilliseconds = 0;
                    Interlocked.Exchange(ref _ccPendingTimeMs, 0L);
                    _ccActive = true;
                    // The backend reports the cumulative number of completed copies. The first
                    // call only fixes the time baseline, so time before the first report is not
                    // added here. Reports at 5000, 7000 and 8500 ms add 0, 2000 and 1500 ms to the
                    // pending time.
                    Action<int> continuousCompletedCopies = completedCopies =>
                    {
                        if (firstCopyTimed)
                        {
                            firstCopyTimed = false;
                            lastCopyActiveElapsed = _markExecutionClock.Elapsed;
                        }
                        // Progress is published with a volatile write for readers on other
                        // threads. A report lower than the last one is clamped to zero new copies,
                        // so the published pass count never drops below what was already reported.
                        Volatile.Write(ref _ccPendingProgress, new ContinuousMarkingProgress(completedCopies,
                            ccReportedPasses + (long)Math.Max(0, completedCopies - ccReportedCopies) * ccPassesPerCopy));
                        // The pending time takes only what elapsed since the last report, so the
                        // drain counts each millisecond once.
                        long elapsedMilliseconds = (long)(_markExecutionClock.Elapsed - lastCopyActiveElapsed).TotalMilliseconds;
                        Interlocked.Add(ref _ccPendingTimeMs, elapsedMilliseconds - ccReportedMilliseconds);
                        ccReportedMilliseconds = elapsedMilliseconds;
                        // The applied and reported counters only move forward. A repeated or
                        // smaller copy count leaves them unchanged.
                        int newCopies = completedCopies - ccReportedCopies;
                        if (newCopies > 0)
                        {
                            long newPasses = ccReportedPasses + (long)newCopies * ccPassesPerCopy;
                            _ccAppliedCopies = completedCopies;
                            _ccAppliedPasses = newPasses;
                            ccReportedCopies = completedCopies;
                            ccReportedPasses = newPasses;
                        }
                    };
                    // Cleared before execution, so the later checks can tell whether a specific
                    // hardware failure notice was raised during this run and avoid a second,
                    // generic notice.
                    _hwFailureNotifiedThisRun = false;
                    bool continuousNoFieldContent = false;
                    bool continuousLayerConditionsNotMet = false;
                    // This clock times only the execution call, for the stage log and the result
                    // record. It does not feed lifetime statistics.
                    Stopwatch continuousOperationClock = Stopwatch.StartNew();
                    bool continuousSucceeded;
                    bool continuousSkippedNoFieldContent;
                    bool continuousSkippedLayerConditions;
                    bool continuousSkippedAnyProtectedOutcome;
                    HardwareRuntimeLog.Write(
                        "UI.Mark.ExecuteContinuous.Request",
                        data: new Dictionary<string, object?>
                        {
                            ["operationId"] = run.DiagnosticId,
                            ["boardCount"] = targets.Count,
                            ["groupCount"] = prebuiltPenGroups?.Count ?? 0,
                            ["orderedGroupCount"] = prebuiltPenGroups?.Count(g => g.Tracks.Count > 0) ?? 0,
                            ["copyCount"] = continuousCopyCap,
                            ["cancelRequested"] = ct.IsCancellationRequested
                        });
                    // For backends without a reliable start signal, the start is announced here,
                    // just before execution, instead of at the real motion boundary.
                    if (!svc.HasReliableMarkExecutionStartedSignal)
                    {
                        // Fallback-only signalling for backends that cannot announce the exact
                        // motion-hold boundary themselves.
                        c.OnMarkExecutionStarted();
                    }

                    try
                    {
                        // The normal 3D path passes the copy cap and wraps the progress callback
                        // in the production copy observer. Its lambdas set the local
                        // no-field-content and layer-condition flags, which are classified after
                        // the call.
                        if (normalThreeDOutput)
                        {
                            try
                            {
                                ProductionLogWorkpieceSession.OutputObserver? continuousLogOutput = workpieceLog?.ObserveExecution(0L);
                                continuousSucceeded = await c.ResolveModeOwner().ExecuteNormalThreeDProcessingRoundAsync(
                                    targets[0],
                                    prebuiltPenGroups!,
                                    run.OperationLease,
                                    ct,
                                    continuousCopyCap,
                                    ObserveProductionCopies(
                                        workpieceLog,
                                        0L,
                                        () => _markExecutionClock.Elapsed,
                                        continuousCompletedCopies,
                                        continuousLogOutput),
                                    () => didAnyMark,
                                    () => continuousNoFieldContent = true,
                                    continuousOutput => continuousLogOutput?.ObserveOutput(continuousOutput),
                                    null,
                                    run.ObserveReportedOriginReturnFailure,
                                    () => continuousLayerConditionsNotMet = true);
                            }
                            catch (OperationCanceledException ex) when (ct.IsCancellationRequested)
                            {
                                // Only cancellations caused by this run's token are caught here;
                                // any other OperationCanceledException goes on to the outer
                                // handlers. A handled cancellation counts as not succeeded.
                                MarkingCancellationFailure.ThrowIfPresent(ex);
                                continuousSucceeded = false;
                            }
                        }
                        else
                        {
                            // A plain single-board continuous job. The backend drives the copy
                            // loop itself and reports completed copies through the same callback.
                            continuousSucceeded = await svc
                                .StartContinuousProcessingMultiGroupAsync(
                                    prebuiltPenGroups!,
                                    null,
                                    markingConfig,
                                    continuousCopyCap,
                                    continuousCompletedCopies);
                        }
                    }
                    finally
                    {
                        // Runs even when execution throws, so _ccActive is always lowered and the
                        // pending copies and time are drained into the counters.
                        continuousOperationClock.Stop();
                        _ccActive = false;
                        c.DrainContinuousCount();
                    }
                    // A failed result counts as a protected skip only when the 3D path reported
                    // the matching condition. Protected skips are neither recorded as failures nor
                    // notified.
                    continuousSkippedNoFieldContent = IsNoFieldContentResult(
                        normalThreeDOutput, continuousSucceeded, continuousNoFieldContent);
                    continuousSkippedLayerConditions = IsLayerConditionSkipResult(
                        normalThreeDOutput, continuousSucceeded, continuousLayerConditionsNotMet);
                    continuousSkippedAnyProtectedOutcome = continuousSkippedNoFieldContent
                        || continuousSkippedLayerConditions;
                    markStoppedByNoFieldContent |= continuousSkippedNoFieldContent;
                    markStoppedByLayerConditions |= continuousSkippedLayerConditions;
                    // Layer conditions are tested before missing field content, so when both were
                    // reported the stage is logged as SkippedLayerConditions. A cancelled
                    // continuous job is logged as Cancelled rather than Failed.
                    MarkPipelineTimingLog.Write(
                        run.DiagnosticId,
                        "StageCompleted",
                        "Mark.ExecuteContinuous",
                        continuousOperationClock.ElapsedMilliseconds,
                        continuousSucceeded
                            ? "Success"
                            : continuousSkippedLayerConditions
                                ? "SkippedLayerConditions"
                                : continuousSkippedNoFieldContent
                                    ? "SkippedNoFieldContent"
                                    : ct.IsCancellationRequested ? "Cancelled" : "Failed",
                        GetPenGroupDiagnostics(continuousStatistics, default));
                    HardwareRuntimeLog.Write(
                        "UI.Mark.ExecuteContinuous.Result",
                        data: new Dictionary<string, object?>
                        {
                            ["operationId"] = run.DiagnosticId,
                            ["success"] = continuousSucceeded,
                            ["skippedNoFieldContent"] = continuousSkippedNoFieldContent,
                            ["skippedLayerConditions"] = continuousSkippedLayerConditions,
                            ["durationMs"] = continuousOperationClock.ElapsedMilliseconds,
                            ["cancelRequested"] = ct.IsCancellationRequested,
                            ["specificHardwareFailureSeen"] = _hwFailureNotifiedThisRun
                        });

                    // A real failure is recorded only when it is neither a protected skip nor a
                    // cancellation. The production log gets no message of its own when a specific
                    // hardware notice already went out.
                    if (!continuousSucceeded && !continuousSkippedAnyProtectedOutcome
                        && !ct.IsCancellationRequested)
                    {
                        markRunFailed = true;
                        markFailureStage = "Mark.ExecuteContinuous";
                        run.ProductionLog?.ObserveFailure(
                            _hwFailureNotifiedThisRun ? null : Tr.T("MW_MarkFailed"));
                    }
                    // The generic failure notice appears only when no more specific hardware
                    // failure notice was raised during this run.
                    if (!continuousSucceeded
                        && !continuousSkippedAnyProtectedOutcome
                        && !ct.IsCancellationRequested
                        && !_hwFailureNotifiedThisRun)
                    {
                        var w = System.Windows.Window.GetWindow(c);
                        HardwareNotification.Notify(
                            Tr.T("MW_MarkFailed"),
                            HardwareEventLevel.Error,
                            w);
                    }
                }
                #endregion
                else
                {
                    // Each pass of this loop marks one round, which is one copy. Any failure,
                    // skip, rejection or stop condition leaves it with break.
                    while (!ct.IsCancellationRequested)
                    {
                        // A repeat plan only stays valid while its drawing is still the open document.
                        if (repeatPlan is not null && !ReferenceEquals(repeatDocument, InteractiveContext.Current?.Document))
                        {
                            Messages.Warning(Tr.T("Inspection_RepeatDrawingChanged"));
                            break;
                        }

                        // Reuse the prebuilt groups only where the round allows it; otherwise
                        // build fresh groups with fresh auto text / auto rotate state.
                        List<TELVIBEXPenGroup>? groupsForRound = MarkJobBuilder.ShouldReusePrebuiltGroupsForRound(
                                penGroups is not null, continuousAtClick, continuousLoop, hasDynamicAutoText, hasAutoRotateHatch)
                            ? penGroups
                            : null;
                        MarkBuildStatistics? roundGroupStatistics = groupsForRound is not null
                            ? penGroupsStatistics
                            : null;
                        AutoTextMarkingState? roundAutoTextState = groupsForRound is not null
                            ? penGroupsAutoTextState
                            : null;
                        AutoRotateHatchMarkingState? roundAutoRotateState = groupsForRound is not null
                            ? penGroupsAutoRotateState
                            : null;
                        sharedAutoTextState = roundAutoTextState;
                        if (groupsForRound is null)
                        {
                            // Each rebuild gets new state objects, so dynamic text and rotated
                            // hatching are generated again for this round.
                            roundAutoTextState = new AutoTextMarkingState();
                            roundAutoRotateState = new AutoRotateHatchMarkingState();
                            sharedAutoTextState = roundAutoTextState;
                            try
                            {
                                (groupsForRound, roundGroupStatistics) = BuildPenGroupsWithStatistics(
                                    bodies,
                                    cfgSnap.MaxSpeedMmPerS,
                                    cfgSnap.MinSpeedMmPerS,
                                    roundAutoTextState,
                                    roundAutoRotateState,
                                    diagnosticId: run.DiagnosticId,
                                    diagnosticStage: "Mark.BuildPenGroups.Round");
                            }
                            catch (AutoTextInputCanceledException)
                            {
                                // The operator cancelled an auto text prompt, so the loop ends
                                // quietly without an error notice.
                                break;
                            }
                            catch (InvalidOperationException planEx)
                            {
                                var w = System.Windows.Window.GetWindow(c);
                                HardwareNotification.Notify(OperatorErrorText.Format(planEx), HardwareEventLevel.Error, w);
                                break;
                            }

                            if (groupsForRound.Count == 0)
                            {
                                var w = System.Windows.Window.GetWindow(c);
                                HardwareNotification.Notify(Tr.T("MW_NoMarkableTracks"), HardwareEventLevel.Error, w);
                                break;
                            }
                        }

                        _hwFailureNotifiedThisRun = false;

                        {
                            // The range check runs only when dynamic content is rebuilt for a
                            // non-3D, single-head output. A true result is logged as
                            // OutOfRangeDeclined and stops the loop before anything is sent.
                            if (!normalThreeDOutput && !multiHead && (hasDynamicAutoText || hasAutoRotateHatch)
                                && c.CheckPenGroupsOutOfRange(roundGroupStatistics, run.DiagnosticId))
                            {
                                MarkPipelineTimingLog.Write(
                                    run.DiagnosticId,
                                    "Rejected",
                                    "Mark.Round",
                                    status: "OutOfRangeDeclined");
                                break;
                            }

                        }

                        bool noFieldContentReported = false;
                        bool layerConditionsReported = false;
                        bool roundSucceeded = false;
                        MultiBoardMarkResult? multiBoardResult = null;
                        Stopwatch roundOperationClock = Stopwatch.StartNew();
                        // The round start is taken from the shared mark execution clock. It is
                        // used for the lifetime processing time and the repeat-round timing, not
                        // for the stage log clock.
                        TimeSpan roundStart = _markExecutionClock.Elapsed;
                        // Repeat-round bookkeeping on the run exists only for plans with more than
                        // one round, and FinishRepeatRound below uses the same condition.
                        if ((repeatPlan is { Count: > 1 }))
                        {
                            run.BeginRepeatRound(roundStart);
                        }
                        HardwareRuntimeLog.Write(
                            "UI.Mark.ExecuteRound.Request",
                            data: new Dictionary<string, object?>
                            {
                                ["operationId"] = run.DiagnosticId,
                                ["boardCount"] = targets.Count,
                                ["multiBoard"] = multi,
                                ["groupCount"] = groupsForRound?.Count ?? 0,
                                ["cancelRequested"] = ct.IsCancellationRequested
                            });
                        MarkOutputAttribution? roundOutputAttribution = null;
                        int roundPasses = MarkingPassCount.ForGroups(groupsForRound);
                        int roundIndex = completedRounds;
                        // The round index is the count of rounds completed so far, so the first
                        // round logs as 0 and the second as 1.
                        ProductionLogWorkpieceSession.OutputObserver? logRoundOutput = workpieceLog?.ObserveExecution(roundIndex);
                        var logRoundCompleted = ObserveProductionCopies(
                            workpieceLog,
                            roundIndex,
                            () => _markExecutionClock.Elapsed,
                            onCompleted: null,
                            objectOutput: logRoundOutput);
                        // Normal 3D output never relies on a backend start signal. A multi-board
                        // round relies on it only when every board offers one, so a single board
                        // without it makes the UI announce the start here.
                        bool backendSignalsStart = !normalThreeDOutput
                            && (multi
                                ? targets.All(board => board.Service.HasReliableMarkExecutionStartedSignal)
                                : svc.HasReliableMarkExecutionStartedSignal);
                        if (!backendSignalsStart)
                        {
                            c.OnMarkExecutionStarted();
                        }

                        if (normalThreeDOutput)
                        {
                            try
                            {
                                // The multi-head CC3D session returns no result, so the round
                                // counts as succeeded once ExecuteAsync returns without throwing.
                                if (multiHeadCc3dSession is not null)
                                {
                                    await multiHeadCc3dSession.ExecuteAsync(
                                        groupsForRound!,
                                        TELVIBEX.Laser.Protocol.CC3D.CC3DExecutionMode.Mark,
                                        run.OperationLease,
                                        ct,
                                        previewLoop: false,
                                        autoTextState: roundAutoTextState,
                                        completedOutput: output => logRoundOutput?.ObserveOutput(roundOutputAttribution = output));
                                    roundSucceeded = true;
                                }
                                else
                                {
                                    roundSucceeded = await c.ResolveModeOwner().ExecuteNormalThreeDProcessingRoundAsync(
                                        targets[0],
                                        groupsForRound!,
                                        run.OperationLease,
                                        ct,
                                        null,
                                        logRoundCompleted,
                                        () => didAnyMark,
                                        () => noFieldContentReported = true,
                                        output => logRoundOutput?.ObserveOutput(roundOutputAttribution = output),
                                        roundAutoTextState,
                                        run.ObserveReportedOriginReturnFailure,
                                        () => layerConditionsReported = true);
                                }
                            }
                            catch (OperationCanceledException ex) when (ct.IsCancellationRequested)
                            {
                                MarkingCancellationFailure.ThrowIfPresent(ex);
                                roundSucceeded = false;
                            }
                        }
                        else if (multi)
                        {
                            if (multiHead)
                            {
                                MultiHeadTilePlan tilePlan = MultiHeadTilingPlanner.Plan(multiHeadLayout!, groupsForRound!);
                                // An invalid tile plan is turned into a failed result on every
                                // board, each carrying the plan description. It then goes through
                                // the normal failure notice built by FormatMultiBoardFailure.
                                if (!tilePlan.IsValid)
                                {
                                    string planError = MultiHeadPlanMessageFormatter.Describe(tilePlan);
                                    multiBoardResult = new MultiBoardMarkResult
                                    {
                                        Items = targets
                                            .Select(board => new MultiBoardMarkItemResult
                                            {
                                                Board = board,
                                                Success = false,
                                                Error = planError
                                            })
                                            .ToArray()
                                    };
                                }
                                else
                                {
                                    roundPasses = MarkingPassCount.ForGroups(
                                        tilePlan.Jobs.SelectMany(job => job.Groups));
                                    // Stitched jobs run the post-process only when the run is not
                                    // a continuous loop, and each board has 3000 ms to
                                    // acknowledge.
                                    multiBoardResult = await MultiBoardMarkCoordinator.StartStitchedAsync(
                                        targets,
                                        tilePlan,
                                        markingConfig,
                                        allowRedLight: !cfgSnap.NoRedLightDuringMarking,
                                        runPostProcess: !continuousLoop,
                                        ackTimeoutMs: 3000,
                                        ct: ct);
                                }
                            }
                            else
                            {
                                multiBoardResult = await MultiBoardMarkCoordinator.StartAsync(
                                    targets,
                                    groupsForRound!,
                                    null,
                                    markingConfig,
                                    allowRedLight: !cfgSnap.NoRedLightDuringMarking,
                                    runPostProcess: !continuousLoop,
                                    ackTimeoutMs: 3000,
                                    ct: ct);
                            }
                            roundSucceeded = multiBoardResult.Success;
                        }
                        else
                        {
                            // A single board always runs its post-process after a round, even
                            // inside a continuous loop, unlike the multi-board calls above.
                            roundSucceeded = await svc.StartProcessingMultiGroupAsync(
                                groupsForRound!,
                                null,
                                markingConfig,
                                ackTimeoutMs: 3000,
                                runPostProcess: true);
                        }

                        roundOperationClock.Stop();
                        bool roundSkippedNoFieldContent = IsNoFieldContentResult(
                            normalThreeDOutput, roundSucceeded, noFieldContentReported);
                        bool roundSkippedLayerConditions = IsLayerConditionSkipResult(
                            normalThreeDOutput, roundSucceeded, layerConditionsReported);
                        bool roundSkippedAnyProtectedOutcome = roundSkippedNoFieldContent
                            || roundSkippedLayerConditions;
                        markStoppedByNoFieldContent |= roundSkippedNoFieldContent;
                        markStoppedByLayerConditions |= roundSkippedLayerConditions;
                        MarkPipelineTimingLog.Write(
                            run.DiagnosticId,
                            "StageCompleted",
                            "Mark.ExecuteRound",
                            roundOperationClock.ElapsedMilliseconds,
                            roundSucceeded
                                ? "Success"
                                : roundSkippedLayerConditions
                                    ? "SkippedLayerConditions"
                                    : roundSkippedNoFieldContent
                                        ? "SkippedNoFieldContent"
                                        : "Failed",
                            GetPenGroupDiagnostics(roundGroupStatistics, default));
                        HardwareRuntimeLog.Write(
                            "UI.Mark.ExecuteRound.Result",
                            data: new Dictionary<string, object?>
                            {
                                ["operationId"] = run.DiagnosticId,
                                ["success"] = roundSucceeded,
                                ["skippedNoFieldContent"] = roundSkippedNoFieldContent,
                                ["skippedLayerConditions"] = roundSkippedLayerConditions,
                                ["durationMs"] = roundOperationClock.ElapsedMilliseconds,
                                ["cancelRequested"] = ct.IsCancellationRequested,
                                ["specificHardwareFailureSeen"] = _hwFailureNotifiedThisRun,
                                ["boardErrors"] = multiBoardResult is null
                                    ? "<single-board>"
                                    : string.Join("; ", multiBoardResult.Items
                                        .Where(item => !item.Success)
                                        .Select(item => $"{item.Board.Number}:{item.Board.DevicePath}:{item.Error}"))
                            });

                        // Any unsuccessful round ends the loop. A protected skip stops quietly, a
                        // cancellation is not recorded as a failure, and only other failures are
                        // flagged and possibly notified.
                        if (!roundSucceeded)
                        {
                            if (!roundSkippedAnyProtectedOutcome)
                            {
                                if (!ct.IsCancellationRequested)
                                {
                                    markRunFailed = true;
                                    markFailureStage = "Mark.ExecuteRound";
                                    run.ProductionLog?.ObserveFailure(
                                        _hwFailureNotifiedThisRun ? null : Tr.T("MW_MarkFailed"));
                                }

                                if (!ct.IsCancellationRequested && !_hwFailureNotifiedThisRun)
                                {
                                    var w = System.Windows.Window.GetWindow(c);
                                    string notification = multiBoardResult is null
                                        ? Tr.T("MW_MarkFailed")
                                        : FormatMultiBoardFailure(multiBoardResult);
                                    HardwareNotification.Notify(notification, HardwareEventLevel.Error, w);
                                }
                            }
                            break;
                        }

                        // A successful round advances the lifetime count, the round count exposed
                        // on the run, and the workpiece log by one copy each.
                        didAnyMark = true;
                        lifetime++;
                        completedRounds++;
                        run.CompletedRounds = completedRounds;
                        workpieceLog?.CompleteCopies(
                            completedRounds,
                            _markExecutionClock.Elapsed);
                        logRoundOutput?.ConfirmCopies(1);
                        TimeSpan roundEnd = _markExecutionClock.Elapsed;
                        if ((repeatPlan is { Count: > 1 }))
                        {
                            run.FinishRepeatRound(roundEnd);
                        }
                        // The round duration is clamped at zero: a start at 10.0 s and an end at
                        // 12.35 s add 2350 ms to the lifetime processing time.
                        long roundMs = (long)Math.Max(0d, (roundEnd - roundStart).TotalMilliseconds);
                        _lifetimeStats.TotalProcessedPartCount += 1L;
                        _lifetimeStats.TotalProcessingTimeMs += roundMs;
                        // A failure to save the lifetime statistics is swallowed, so the loop
                        // continues to the next round.
                        try
                        {
                            AppContext.Current?.SaveLocalSettings(_LifetimeKey, _lifetimeStats);
                        }
                        catch
                        {
                        }

                        Dispatcher.Invoke(() =>
                        {
                        });
                        Dispatcher.Invoke(() =>
                        {
                        });

                        // Disposed after each successful round and set to null, so the finally
                        // does not dispose the same round state a second time.
                        sharedAutoTextState?.Dispose();
                        sharedAutoTextState = null;

                        if (ct.IsCancellationRequested)
                        {
                            break;
                        }

                        // With a target of 10 and a lifetime that began at 8, the loop stops after
                        // two rounds, when lifetime reaches 10. Reaching the target in completed
                        // rounds alone also stops it.
                        if (cfgSnap.LimitProcessingByTargetCount && targetByCount > 0
                                                && (lifetime >= targetByCount
                                                    || completedRounds >= targetByCount))
                        {
                            break;
                        }

                        if (!continuousLoop)
                        {
                            break;
                        }

                        // A null plan skips this check. A plan without a further round ends the
                        // loop even while continuous marking is on.
                        if (repeatPlan?.HasNextRound(completedRounds) == false)
                        {
                            break;
                        }

                        // A cancellation during the inter-round delay throws here and is absorbed
                        // by the outer cancellation handler.
                        if (repeatPlan?.DelayMilliseconds > 0)
                        {
                            await Task.Delay(repeatPlan.DelayMilliseconds, ct);
                        }
                    }
                }
            }
            catch (AutoTextInputCanceledException) { }
            catch (OperationCanceledException ex) when (ct.IsCancellationRequested
                && MarkingCancellationFailure.Find(ex) is null) { }
            catch (Exception ex)
            {
                // When Resolve finds a failure it replaces the exception for production logging
                // and the notice, while the pipeline log keeps the original exception.
                Exception? owned = MarkingCancellationFailure.Resolve(ex);
                Exception markFailure = owned ?? ex;
                run.ObserveProductionFailure(markFailure, stopFailure: false);
                markRunFailed = true;
                markFailureStage = "Mark.Run.Exception";
                MarkPipelineTimingLog.Write(
                    run.DiagnosticId,
                    "Error",
                    "Mark.Run",
                    status: "Error",
                    exception: ex);
                // No second critical notice is shown when the run already reported this origin
                // return failure.
                if (!run.WasOriginReturnFailureReported(markFailure))
                {
                    var w = System.Windows.Window.GetWindow(c);
                    HardwareNotification.Notify(
                        FormatMarkingFailure(markFailure), HardwareEventLevel.Critical, w);
                }
            }
            finally
            {
                // Finishing starts with the run's success value before the launch lease is
                // released, so the lease is held until finishing has begun.
                await run.BeginFinishingAsync(!markRunFailed);
                try
                {
                await LaserOperationLaunchGate.FinishAsync(run.OperationLease);
                sharedAutoTextState?.Dispose();
                penGroupsAutoTextState?.Dispose();
                c.StopMarkTimerSession();
                _multiBoardMarkSession = false;
                // The part count is persisted only when at least one round or copy was marked.
                if (didAnyMark)
                {
                    c.PersistCount(true);
                }

                if (didAnyMark)
                {
                    // The end delay counts only the time that actually passed. A 500 ms delay
                    // cancelled after 180 ms adds 180 ms, and a wait measured at 516 ms adds 500
                    // ms.
                    int endDelayMs = (int)Math.Max(0, Math.Round(cfgSnap.EndMarkDelayMs));
                    if (endDelayMs > 0 && !ct.IsCancellationRequested)
                    {
                        long endDelayStart = Environment.TickCount64;
                        try
                        {
                            await Task.Delay(endDelayMs, ct);
                        }
                        catch (OperationCanceledException) when (ct.IsCancellationRequested)
                        {
                        }
                        finally
                        {
                            _lifetimeStats.TotalProcessingTimeMs += Math.Min(
                                endDelayMs,
                                Math.Max(0L, Environment.TickCount64 - endDelayStart));
                        }
                    }
                }

                // The continuous session is always ended when it was started, but the galvo is
                // parked only when something was marked. Errors from either call are swallowed.
                if (longContinuousMarkingSessionStarted)
                {
                    try { svc.EndContinuousMarking(); } catch (Exception) { }
                    if (didAnyMark)
                    {
                        try
                        {
                            await svc.ParkGalvoToHomeAsync();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                else if (!normalThreeDOutput && multi && continuousLoop && didAnyMark)
                {
                    // Multi-board continuous runs park every board at the same time. Each board's
                    // failure is swallowed, so one board cannot keep the others from parking.
                    await Task.WhenAll(targets.Select(async board =>
                    {
                        try
                        {
                            await board.Service.ParkGalvoToHomeAsync();
                        }
                        catch (Exception)
                        {
                        }
                    }));
                }

                // Always-on red light: when the current settings ask for it, restart the
                // red-light preview outline once marking has finished.
                try
                {
                    // The red-light settings are loaded again here instead of taken from cfgSnap,
                    // so changes made during the run apply. The red light restarts only for
                    // single-board, non-3D output while the board is idle.
                    ConfigParametersSettings? redLightSettings
                        = AppContext.Current?.LoadLocalSettings<ConfigParametersSettings>("ConfigParametersSettings");
                    if (!normalThreeDOutput
                        && !multi
                        && redLightSettings?.AlwaysOnRedLight == true && redLightSettings.NoRedLightDuringMarking
                        && !svc.IsRedLightRunning && !svc.IsProcessing)
                    {
                        List<Pnt>? rlOutline
                            = RedLightPreviewHelper.BuildOutline(
                            redLightSettings.RedLightStyle, bodies,
                            redLightSettings.RedLightOffsetXMm, redLightSettings.RedLightOffsetYMm,
                            redLightSettings.RedLightScaleX, redLightSettings.RedLightScaleY);
                        // An outline needs at least two points to be traced.
                        if (rlOutline is not null && rlOutline.Count >= 2)
                        {
                            // The previous busy flag is saved and restored in the finally, even
                            // when StartRedLight throws.
                            bool wasBusy = svc.MarkLoopBusy;
                            try
                            {
                                svc.MarkLoopBusy = false; // 终止动作：不参与排队互斥
                                svc.StartRedLight(rlOutline,
                                    redLightSettings.BuiltinRedLightMode,
                                    loop: true,
                                    speedMmPerSec: redLightSettings.RedLightSpeedMmPerSec);
                            }
                            finally
                            {
                                svc.MarkLoopBusy = wasBusy;
                            }
                        }
                    }
                }
                catch (Exception) { }
                }
                finally
                {
                    // The queued restart is taken before the stop failure check and the
                    // active-claim cleanup. Whether it is replayed depends on the failure state
                    // decided below.
                    bool restartQueued = await run.CompleteAndTakeQueuedRestartAsync();
                    try
                    {
                        // A failure raised while stopping is logged as a stop failure.
                        // It only raises its own notification when nothing earlier in the run was
                        // already flagged or notified.
                        Exception? cause = run.StopFailure;
                        if (cause is not null)
                        {
                            run.ObserveProductionFailure(cause, stopFailure: true);
                            bool notify = !markRunFailed
                                && !_hwFailureNotifiedThisRun;
                            markRunFailed = true;
                            // An earlier failure stage is kept; Mark.Stop is recorded only when no
                            // stage was named before.
                            markFailureStage ??= "Mark.Stop";
                            MarkPipelineTimingLog.Write(
                                run.DiagnosticId,
                                "Error",
                                "Mark.Stop",
                                status: "Error",
                                exception: cause);
                            if (notify)
                            {
                                var w = System.Windows.Window.GetWindow(c);
                                HardwareNotification.Notify(
                                    FormatMarkingFailure(cause),
                                    HardwareEventLevel.Critical,
                                    w);
                            }
                        }
                        // The production log closes with the run's flag for interruption before
                        // finishing.
                        run.ProductionLog?.Complete(run.InterruptedBeforeFinishing);
                        // Status precedence is failure, then layer conditions, then missing field
                        // content, then the marked or cancelled outcome. Two successful rounds
                        // followed by a layer-condition skip give StoppedAfterLayerConditions.
                        MarkPipelineTimingLog.Write(
                            run.DiagnosticId,
                            "Completed",
                            "Mark.Run",
                            status: markRunFailed
                                ? "Failed"
                                : markStoppedByLayerConditions
                                    ? didAnyMark ? "StoppedAfterLayerConditions" : "SkippedLayerConditions"
                                    : markStoppedByNoFieldContent
                                        ? didAnyMark ? "StoppedAfterFieldClip" : "SkippedNoFieldContent"
                                        : (didAnyMark
                                            ? ct.IsCancellationRequested ? "StoppedAfterMark" : "Success"
                                            : ct.IsCancellationRequested ? "Cancelled" : "NoSuccessfulMark"),
                            data: new Dictionary<string, object?>
                            {
                                ["runId"] = run.Id,
                                ["didAnyMark"] = didAnyMark,
                                ["cancelled"] = ct.IsCancellationRequested,
                                ["continuous"] = continuousLoop,
                                ["runFailed"] = markRunFailed,
                                ["skippedNoFieldContent"] = markStoppedByNoFieldContent,
                                ["skippedLayerConditions"] = markStoppedByLayerConditions,
                                ["failureStage"] = markFailureStage ?? string.Empty
                            });
                    }
                    finally
                    {
                        // Each board is released separately, so one failing setter does not leave
                        // the other boards flagged busy.
                        foreach (LaserBoardConnection t in targets)
                        {
                            try { t.Service.MarkLoopBusy = false; } catch { }
                        }
                        try
                        {
                            run.Dispose();
                        }
                        finally
                        {
                            // The shared target list is emptied only while this run is still the
                            // active one, so a newer run's targets stay in place.
                            if (ReferenceEquals(Volatile.Read(in _activeMarkRun), run))
                            {
                                _activeMarkTargets = [];
                            }
                            // Never clear a newer run's execution claim: only compare-exchange this stopped run.
                            System.Threading.Interlocked.CompareExchange(ref _activeMarkRun, null, run);
                        }
                    }
                    // The board selection UI refreshes only after the active run claim has been
                    // released.
                    try { c.UpdateBoardSelectionUi(); } catch { }

                    // Take over the one queued Mark request only after a clean run.
                    {
                        // A queued restart is replayed only after a run without failure, with the
                        // generations captured when this run began. A protected skip or a
                        // cancellation does not block it.
                        if (restartQueued && !markRunFailed)
                        {
                            try { c.QueueMarkRestart(markRestartGeneration, markGeneration); } catch { }
                        }
                    }
                }
            }
        }}}
