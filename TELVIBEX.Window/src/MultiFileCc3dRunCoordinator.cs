/*
 * Runs one raw CC3D preview or mark at a time. TryStart claims a launch lease under _stateGate and
 * records the active Run, and RunAsync then prepares, validates and drives the output through
 * ExecuteAsync while polling cancellation and safety. TryStop and StopForShutdownAsync set a flag,
 * dispatch at most one hardware stop through RequestStopLocked, and cancel the run's token.
 * RunAsync's finally block awaits that stop, commits a confirmed mark, releases the lease and
 * clears _active before it invokes the callbacks. Failures fold into one primary exception, and
 * secondary errors are attached to its Data under fixed keys.
 */
using System.Diagnostics;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Laser;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Resources.Localization;
namespace TELVIBEX.Window;

/// <summary>
/// Serializes raw preview/mark motion on its exact owned transport and keeps completion
/// independent from a cancellation request racing with successful motion completion.
/// </summary>
internal sealed partial class MultiFileCc3dRunCoordinator
{
    /// <summary>
    /// RunAsync calls this once per run, after preparation; a null executor fails the run.
    /// </summary>
    private readonly Func<INormalThreeDCc3dExecutor> _factory;
    private readonly CoreContext? _logContext;
    /// <summary>
    /// Guards _active and _shutdown, and each Run's StopRequested, StopDispatched, Completing,
    /// StopTask, RawExecutor and Executor.
    /// </summary>
    private readonly object _stateGate = new();
    /// <summary>
    /// Set by a successful TryStart and cleared only in RunAsync's finally, so at most one run
    /// exists at a time.
    /// </summary>
    private Run? _active;
    /// <summary>
    /// StopForShutdownAsync sets this and nothing clears it, so every later TryStart returns false.
    /// </summary>
    private bool _shutdown;

    internal MultiFileCc3dRunCoordinator(Func<INormalThreeDCc3dExecutor>? factory = null, CoreContext? logContext = null)
    {
        _factory = factory ?? (() => new NormalThreeDCc3dExecutor());
        _logContext = logContext;
    }

    internal bool IsActive { get { lock (_stateGate) return _active is not null; } }
    internal CC3DExecutionMode? ActiveMode { get { lock (_stateGate) return _active?.Mode; } }
    /// <summary>
    /// Idle callers get a completed task. A run's task completes only after all of its callbacks
    /// have run.
    /// </summary>
    internal Task CurrentRun { get { lock (_stateGate) return _active?.Completion.Task ?? Task.CompletedTask; } }

    /// <summary>
    /// Returns false instead of throwing when a run is active, shutdown has begun or the launch
    /// gate refuses. The run starts unawaited, so preparation errors reach the failed callback, not
    /// this caller.
    /// </summary>
    internal bool TryStart(
        CC3DExecutionMode mode,
        string operation,
        Func<CancellationToken, Task<MultiFileCc3dPreparedRun>> prepare,
        Action<Exception>? failed,
        Action<bool>? finished = null,
        Action<MultiFileCc3dOutcome>? completed = null)
    {
        ArgumentNullException.ThrowIfNull(prepare);
        // Only the two raw motion modes are accepted, and any other mode throws before state
        // changes.
        if (mode is not (CC3DExecutionMode.RedLightPreview or CC3DExecutionMode.Mark)) throw new ArgumentOutOfRangeException(nameof(mode));
        Run run;
        lock (_stateGate)
        {
            if (_shutdown || _active is not null) return false;
            LaserOperationCapability capability = mode == CC3DExecutionMode.Mark
                ? LaserOperationCapability.Mark
                : LaserOperationCapability.Preview;
            // The lease is taken inside the lock, so two racing calls cannot both acquire one. If
            // the Run constructor throws, the lease is disposed rather than leaked.
            if (!LaserOperationLaunchGate.TryAcquire(operation, capability, out IDisposable? lease)) return false;
            try { run = new Run(mode, lease, _logContext); }
            catch { lease.Dispose(); throw; }
            _active = run;
        }
        // Discarded because RunAsync reports every failure through callbacks and Completion
        // itself.
        _ = RunAsync(run, prepare, failed, finished, completed);
        return true;
    }

    /// <summary>
    /// With a mode given, it stops only a run of that mode. It also returns true when a stop was
    /// already requested or the run is completing, so repeated calls do nothing further.
    /// </summary>
    internal bool TryStop(CC3DExecutionMode? mode = null)
    {
        Run? run;
        lock (_stateGate)
        {
            run = _active;
            if (run is null || (mode is { } expected && run.Mode != expected)) return false;
            // Once Completing is set, the finally block has already read the final StopTask, and a
            // stop dispatched now would never be awaited.
            if (run.StopRequested || run.Completing) return true;
            run.StopRequested = true;
            // This reaches the hardware only if RawExecutor exists. Before that, cancellation
            // alone stops the run, because RunAsync rechecks the token under this lock before it
            // creates the executor.
            _ = RequestStopLocked(run);
        }
        // Cancel runs outside the lock because token callbacks run synchronously.
        // ObjectDisposedException is ignored because RunAsync disposes the source after releasing
        // the run.
        try { run.Cancellation.Cancel(); } catch (ObjectDisposedException) { }
        return true;
    }

    /// <summary>
    /// The flag is set before stopping, so no new run can start in between; the returned task is
    /// the stopped run's completion.
    /// </summary>
    internal Task StopForShutdownAsync()
    {
        lock (_stateGate) _shutdown = true;
        TryStop();
        return CurrentRun;
    }

    private Task RequestStop(Run run)
    {
        lock (_stateGate) return RequestStopLocked(run);
    }

    /// <summary>
    /// The caller holds _stateGate. StopDispatched lets StopRawAsync run at most once per run, and
    /// every later caller shares its StopTask; with no executor the completed initial task is
    /// returned.
    /// </summary>
    private Task RequestStopLocked(Run run)
    {
        if (!run.StopDispatched && run.RawExecutor is not null)
        {
            run.StopDispatched = true;
            run.StopTask = StopRawAsync(run);
        }
        return run.StopTask;
    }

    /// <summary>
    /// The failure is logged as a stop-cleanup failure and rethrown, so everyone awaiting StopTask
    /// sees it.
    /// </summary>
    private static async Task StopRawAsync(Run run)
    {
        try { await run.RawExecutor!.StopAsync().ConfigureAwait(false); }
        catch (Exception error)
        {
            run.ObserveFailure(error, physical: true, stop: true);
            throw;
        }
    }

    /// <summary>
    /// An OperationCanceledException after a stop request is replaced by what Resolve returns,
    /// possibly null, so a requested stop need not count as a failure. Without a stop request the
    /// cancellation stays a failure.
    /// </summary>
    private static Exception? TerminalFailure(Exception error, bool cancellationRequested)
    {
        return cancellationRequested && error is OperationCanceledException
            ? MarkingCancellationFailure.Resolve(error)
            : error;
    }

    /// <summary>
    /// The first exception stays primary, and secondary is stored under key only if the key is
    /// absent. For example, a null primary with secondary X returns X, and the same reference twice
    /// returns it unchanged.
    /// </summary>
    private static Exception? PreserveFailure(Exception? primary, Exception? secondary, string key)
    {
        if (secondary is null || ReferenceEquals(primary, secondary)) return primary;
        if (primary is null) return secondary;
        if (!primary.Data.Contains(key)) primary.Data[key] = secondary;
        return primary;
    }

    /// <summary>
    /// Writes the state of a mark the controller confirmed. The mark cannot be undone, so a write
    /// that fails becomes a persistence failure that carries the same write as its retry (the
    /// panel's Save runs it; it waits on a pool thread, so it never waits on the UI thread it is
    /// called from).
    /// </summary>
    private static async Task CommitConfirmedMarkAsync(Func<Task> commit)
    {
        // Persistence exceptions pass through unwrapped, so a retry is never nested inside another
        // retry.
        try { await commit().ConfigureAwait(false); }
        catch (MultiFileCc3dPersistenceException) { throw; }
        catch (Exception error)
        {
            // The retry runs the same commit again on a pool thread and blocks until it finishes.
            throw new MultiFileCc3dPersistenceException(error, () => Task.Run(commit).GetAwaiter().GetResult());
        }
    }

    private sealed class Run
    {
        internal readonly CC3DExecutionMode Mode;
        internal readonly IDisposable Lease;
        internal readonly ProductionLogRunSession? Log;
        internal readonly CancellationTokenSource Cancellation = new();
        internal readonly TaskCompletionSource Completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Set under the lock in RunAsync; whether it exists decides if a stop must reach the
        /// hardware.
        /// </summary>
        internal INormalThreeDCc3dExecutor? RawExecutor;
        /// <summary>
        /// Wraps RawExecutor so that failures are written to the production log.
        /// </summary>
        internal INormalThreeDCc3dExecutor? Executor;
        internal MultiFileCc3dOutputObserver? Output;
        /// <summary>
        /// Set by TryStop; a cancellation failure is resolved differently when this is set.
        /// </summary>
        internal bool StopRequested;
        internal bool StopDispatched;
        /// <summary>
        /// Set in the finally block once it has read the last StopTask.
        /// </summary>
        internal bool Completing;
        /// <summary>
        /// Starts completed, so awaiting it is harmless when no stop was dispatched.
        /// </summary>
        internal Task StopTask = Task.CompletedTask;

        internal Run(CC3DExecutionMode mode, IDisposable lease, CoreContext? context)
        {
            Mode = mode;
            Lease = lease;
            // Only marks with a log context get a production log, and a failing log constructor is
            // traced so it cannot block the run.
            if (mode == CC3DExecutionMode.Mark && context is not null)
            {
                try { Log = new ProductionLogRunSession(context); }
                catch (Exception error) { Trace.TraceError("Multi-file production log: " + error); }
            }
        }

        /// <summary>
        /// A null result from Resolve counts as cancellation. It is still logged when physical
        /// output ended with no cancellation requested, or when stop cleanup failed. The detail
        /// falls back to the safety-exception text, then to the generic mark-failed text for
        /// physical failures only.
        /// </summary>
        internal void ObserveFailure(Exception error, bool physical = false, bool stop = false)
        {
            if (Log is null || error is null) return;
            try
            {
                Exception? resolved = MarkingCancellationFailure.Resolve(error);
                if (resolved is null && physical && !Cancellation.IsCancellationRequested)
                    resolved = new InvalidOperationException("CC3D output ended without a completion result.", error);
                if (resolved is null && stop)
                    resolved = new InvalidOperationException("CC3D stop cleanup did not complete.", error);
                if (resolved is null) return;
                string detail = OperatorErrorText.FormatKnownExecutionFailure(resolved);
                if (detail is null && resolved is NormalThreeDCc3dSafetyException)
                    detail = OperatorErrorText.Format(resolved);
                Log.ObserveFailure(detail ?? (physical ? Tr.T("MW_MarkFailed") : null));
            }
            catch (Exception error2) { Trace.TraceError("Multi-file production log: " + error2); }
        }

        /// <summary>
        /// interrupted is true when a stop was requested and no output was confirmed. Logging
        /// errors are traced, not thrown.
        /// </summary>
        internal void CompleteLog(bool interrupted)
        {
            try { Log?.Complete(interrupted); }
            catch (Exception error) { Trace.TraceError("Multi-file production log: " + error); }
        }
    }

    /// <summary>
    /// Starts the output, then checks cancellation and safety every 25 ms until it ends. The delay
    /// takes the token so cancellation wakes the loop at once; WhenAny does not throw for the
    /// cancelled delay, so the next loop check raises it.
    /// </summary>
    private async Task<bool> ExecuteAsync(Run run, MultiFileCc3dPreparedRun prepared)
    {
        Task<bool> execution = ExecuteOutputAsync(run, prepared);
        try
        {
            while (!execution.IsCompleted)
            {
                run.Cancellation.Token.ThrowIfCancellationRequested();
                CheckSafety(prepared);
                await Task.WhenAny(execution, Task.Delay(25, run.Cancellation.Token)).ConfigureAwait(false);
            }
            return await execution.ConfigureAwait(false);
        }
        catch (Exception error)
        {
            // On any failure it cancels, waits for the hardware stop, and then waits for the
            // output task so it cannot keep running unobserved. Secondary errors are attached to
            // the original exception, which is rethrown with its stack.
            try { run.Cancellation.Cancel(); } catch (ObjectDisposedException) { }
            try { await RequestStop(run).ConfigureAwait(false); }
            catch (Exception cleanup) { PreserveFailure(error, cleanup, "CC3D.Output.StopFailure"); }
            try { await execution.ConfigureAwait(false); }
            catch (Exception observed) { PreserveFailure(error, observed, "CC3D.Output.ExecutionFailure"); }
            throw;
        }
    }

    /// <summary>
    /// The ordered path, used only by marks, confirms one copy when it returns true. A false result
    /// is accepted only for skipped layers or empty output. The single-request path needs both
    /// MarkEnded and ExplicitDynamicFocusZ, and a preview confirms no copies.
    /// </summary>
    private static async Task<bool> ExecuteOutputAsync(Run run, MultiFileCc3dPreparedRun prepared)
    {
        if (prepared.ExecuteOrderedAsync is not null)
        {
            if (await prepared.ExecuteOrderedAsync(
                    run.Executor!,
                    run.Lease,
                    run.Cancellation.Token,
                    run.Output!).ConfigureAwait(false))
            {
                run.Output!.ConfirmCopies(1);
                return true;
            }
            if (!run.Output.LayerSkipped && !run.Output.Empty) throw NoResult();
            return false;
        }
        CC3DExecutionResult result = await run.Executor!.ExecuteAsync(prepared.Request!, run.Lease, run.Cancellation.Token).ConfigureAwait(false);
        if (result?.MarkEnded == true && result.ExplicitDynamicFocusZ)
        {
            if (run.Mode == CC3DExecutionMode.Mark) run.Output!.ConfirmCopies(1);
            return true;
        }
        throw NoResult();
        // Logs the error as a physical failure and returns it, so each caller throws it.
        InvalidOperationException NoResult()
        {
            InvalidOperationException error = new("控制卡未确认选中文档的完整 XYZ 加工结果。");
            run.ObserveFailure(error, physical: true);
            return error;
        }
    }

    /// <summary>
    /// RunAsync has already checked that ReadSafetyFailure is non-null. Any non-blank text becomes
    /// a safety exception.
    /// </summary>
    private static void CheckSafety(MultiFileCc3dPreparedRun prepared)
    {
        prepared.ValidateOwner?.Invoke();
        string failure = prepared.ReadSafetyFailure!();
        if (!string.IsNullOrWhiteSpace(failure)) throw new NormalThreeDCc3dSafetyException(failure);
    }

    /// <summary>
    /// Each call is forwarded to RawExecutor as it is at call time, and failures are logged as
    /// physical. StopAsync goes through the coordinator, so a stop raised inside the job shares the
    /// single dispatched StopTask.
    /// </summary>
    private sealed class ObservedExecutor(MultiFileCc3dRunCoordinator owner, Run run) : INormalThreeDCc3dExecutor
    {
        private readonly MultiFileCc3dRunCoordinator _owner = owner;
        private readonly Run _run = run;

        private async Task<T> Observe<T>(Func<Task<T>> action)
        {
            try { return await action().ConfigureAwait(false); }
            catch (Exception error)
            {
                _run.ObserveFailure(error, physical: true);
                throw;
            }
        }

        public Task<CC3DExecutionResult> ExecuteAsync(CC3DExecutionRequest request, IDisposable lease, CancellationToken token)
            => Observe(() => _run.RawExecutor!.ExecuteAsync(request, lease, token));

        public Task<ushort?> WaitForInputsAsync(CC3DInputWaitRequest request, IDisposable lease, CancellationToken token)
            => Observe(() => _run.RawExecutor!.WaitForInputsAsync(request, lease, token));

        public Task<TELVIBEX.Laser.Protocol.CC3D.CC3DOutputWriteReceipt> WriteOutputsAsync(CC3DOutputWriteRequest request, IDisposable lease, CancellationToken token)
            => Observe(() => _run.RawExecutor!.WriteOutputsAsync(request, lease, token));

        public Task<bool> ReturnOriginBetweenSubmissionsAsync(IDisposable lease)
            => Observe(() => _run.RawExecutor!.ReturnOriginBetweenSubmissionsAsync(lease));

        public Task StopAsync() => _owner.RequestStop(_run);
    }

    private async Task RunAsync(
        Run run,
        Func<CancellationToken, Task<MultiFileCc3dPreparedRun>> prepare,
        Action<Exception>? failed,
        Action<bool>? finished,
        Action<MultiFileCc3dOutcome>? completed)
    {
        MultiFileCc3dPreparedRun? prepared = null;
        bool outcomeCompleted = false;
        Exception? primary = null;
        try
        {
            try
            {
                // Yields so TryStart returns before prepare can run synchronously on the caller's
                // thread.
                await Task.Yield();
                run.Cancellation.Token.ThrowIfCancellationRequested();
                prepared = await prepare(run.Cancellation.Token).ConfigureAwait(false);
                run.Cancellation.Token.ThrowIfCancellationRequested();
                // The ordered executor is valid only for Mark and without a Request. Otherwise the
                // Request must exist and match the run's mode, and ReadSafetyFailure is always
                // required.
                if (prepared is null
                    || prepared.ReadSafetyFailure is null
                    || (prepared.ExecuteOrderedAsync is not null && (run.Mode != CC3DExecutionMode.Mark || prepared.Request is not null))
                    || (prepared.ExecuteOrderedAsync is null && (prepared.Request is null || prepared.Request.Mode != run.Mode)))
                    throw new InvalidOperationException("多文档加工没有有效的冻结作业。");

                LaserOperationCapability capability = run.Mode == CC3DExecutionMode.Mark
                    ? LaserOperationCapability.Mark
                    : LaserOperationCapability.Preview;
                CancellationToken launchToken = default;
                // The lease is authorized again after the awaited preparation; a refused lease or
                // an already-cancelled launch token ends the run here.
                if (!LaserOperationLaunchGate.TryAuthorizeCurrentLease(run.Lease, capability, out launchToken))
                    throw new UnauthorizedAccessException("多文档加工所有权已失效。");
                launchToken.ThrowIfCancellationRequested();
                CheckSafety(prepared);

                MarkOutputAttribution? snapshotOutput = prepared.Request?.Trace?.RuntimeOutputAttribution;
                // For single-request marks, automatic text or hatch needs the trace's output
                // attribution. Output history is prepared on a pool thread and can be cancelled.
                if (run.Mode == CC3DExecutionMode.Mark && prepared.ExecuteOrderedAsync is null)
                {
                    if (snapshotOutput is null
                        && (prepared.AutoText is not null || prepared.AutoHatch is not null))
                        throw new InvalidOperationException("选中文档的最终轨迹信息不完整，请重新准备。");
                    if (prepared.AutoText?.HasOutputHistory == true)
                        await Task.Run(() => prepared.AutoText.PrepareOutputHistory(snapshotOutput, run.Cancellation.Token), run.Cancellation.Token).ConfigureAwait(false);
                }

                // The observer's timeline starts exactly once at the real output edge below.
                run.Output = new MultiFileCc3dOutputObserver(run.Mode == CC3DExecutionMode.Mark ? _logContext : null, prepared.InitialCount);
                run.Output.ObserveOutput(snapshotOutput);
                // Bind immediately so a copy pulse arriving before the execution result is still counted.
                // A preview run binds no copy observer.
                prepared.BindCopyCompleted?.Invoke(run.Mode == CC3DExecutionMode.Mark
                    ? run.Output.ConfirmCopies
                    : null);
                // The executor is created under the lock after a cancellation check. TryStop
                // therefore sees either no executor and cancels only, or an executor and
                // dispatches a hardware stop.
                lock (_stateGate)
                {
                    run.Cancellation.Token.ThrowIfCancellationRequested();
                    run.RawExecutor = _factory() ?? throw new InvalidOperationException("控制卡执行器未就绪。");
                    run.Executor = new ObservedExecutor(this, run);
                }

                // The start delay can be cancelled, and the safety check and optional recheck run
                // again just before the clock starts.
                if (prepared.StartDelayMilliseconds > 0)
                    await Task.Delay(prepared.StartDelayMilliseconds, run.Cancellation.Token).ConfigureAwait(false);
                run.Cancellation.Token.ThrowIfCancellationRequested();
                CheckSafety(prepared);
                if (prepared.RecheckBeforeOutputAsync is not null)
                {
                    await prepared.RecheckBeforeOutputAsync(run.Lease, run.Cancellation.Token).ConfigureAwait(false);
                    run.Cancellation.Token.ThrowIfCancellationRequested();
                    CheckSafety(prepared);
                }
                run.Output.StartClock();
                bool outputCompleted = await ExecuteAsync(run, prepared).ConfigureAwait(false);
                // For a preview, the outcome comes straight from the output; a mark is judged by
                // confirmed copies in the finally block.
                if (run.Mode == CC3DExecutionMode.RedLightPreview) outcomeCompleted = outputCompleted;
            }
            catch (Exception error)
            {
                // The stop flag decides whether a cancellation is mapped through TerminalFailure.
                primary = TerminalFailure(error, run.StopRequested);
                run.ObserveFailure(primary);
            }
        }
        finally
        {
            // Any stop dispatched so far is awaited before confirmed output is judged.
            Task stopTask;
            lock (_stateGate) stopTask = run.StopTask;
            try { await stopTask.ConfigureAwait(false); }
            catch (Exception cleanup)
            {
                Exception secondary = MarkingCancellationFailure.Resolve(cleanup) ?? new InvalidOperationException("CC3D stop cleanup did not complete.", cleanup);
                primary = PreserveFailure(primary, secondary, "CC3D.Output.StopFailure");
            }

            // Only confirmed copies advance auto text and hatch and commit the mark. A
            // cancellation during the end delay is swallowed. A failed commit leaves
            // outcomeCompleted false and sets primary, so the outcome is Failed.
            if (run.Mode == CC3DExecutionMode.Mark && run.Output?.Confirmed == true)
            {
                try
                {
                    MarkOutputAttribution? output = run.Output.Output;
                    if (output is null
                        && (prepared!.AutoText is not null || prepared.AutoHatch is not null))
                        throw new InvalidOperationException("选中文档的最终轨迹信息不完整，请检查已加工结果。");
                    prepared!.AutoText?.AdvanceAfterSuccessfulMark(output);
                    prepared.AutoHatch?.AdvanceAfterSuccessfulMark(output);
                    if (prepared.CommitSuccessfulMarkAsync is not null)
                        await CommitConfirmedMarkAsync(prepared.CommitSuccessfulMarkAsync).ConfigureAwait(false);
                    outcomeCompleted = true;
                    if (primary is null && prepared.EndDelayMilliseconds > 0)
                        await Task.Delay(prepared.EndDelayMilliseconds, run.Cancellation.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (run.Cancellation.IsCancellationRequested)
                {
                }
                catch (Exception error)
                {
                    run.ObserveFailure(error);
                    // A persistence failure becomes primary, carrying its retry, with the earlier
                    // error attached; other errors are attached to the existing primary.
                    primary = error is MultiFileCc3dPersistenceException
                        ? PreserveFailure(error, primary, "CC3D.Output.ExecutionFailure")
                        : PreserveFailure(primary, error, "CC3D.MultiFile.PersistenceFailure");
                }
            }

            // StopTask is read again under the lock to catch a stop dispatched during the commit.
            // After Completing is set, TryStop dispatches nothing.
            lock (_stateGate)
            {
                run.Completing = true;
                stopTask = run.StopTask;
            }
            try { await stopTask.ConfigureAwait(false); }
            catch (Exception error)
            {
                Exception secondary = MarkingCancellationFailure.Resolve(error) ?? new InvalidOperationException("CC3D stop cleanup did not complete.", error);
                primary = PreserveFailure(primary, secondary, "CC3D.Output.StopFailure");
            }
            await LaserOperationLaunchGate.FinishAsync(run.Lease).ConfigureAwait(false);

            // Read the origin-return failure and seal the output observer before releasing the run.
            try
            {
                // Origin-return failures are logged as physical and attached as secondary, or
                // become primary if none exists.
                Exception? originFailure = prepared?.ReadOriginFailure?.Invoke();
                if (originFailure is not null)
                {
                    run.ObserveFailure(originFailure, physical: true);
                    primary = PreserveFailure(primary, originFailure, "CC3D.Output.OriginReturnFailure");
                }
            }
            catch (Exception error)
            {
                primary = PreserveFailure(primary, error, "CC3D.MultiFile.OriginObserverFailure");
            }

            // The observer is sealed, then the copy callback is unbound, so no late pulse changes
            // the count.
            run.Output?.Seal();
            try { prepared?.BindCopyCompleted?.Invoke(null); }
            catch (Exception error) { primary = PreserveFailure(primary, error, "CC3D.MultiFile.ObserverDetachFailure"); }

            // Each cleanup step is guarded independently.
            try { prepared?.Dispose(); }
            catch (Exception error) { primary = PreserveFailure(primary, error, "CC3D.MultiFile.PreparationCleanupFailure"); }
            // A failure while disposing the raw executor is treated as a stop failure.
            try { (run.RawExecutor as IDisposable)?.Dispose(); }
            catch (Exception error) { run.ObserveFailure(error, physical: true, stop: true); primary = PreserveFailure(primary, error, "CC3D.Output.StopFailure"); }

            bool physicalOutput = run.Output?.Confirmed == true;
            run.ObserveFailure(primary);
            // For example, a user stop with one confirmed copy logs completion, not interruption.
            run.CompleteLog(run.StopRequested && !physicalOutput);
            // The outcome is taken after every cancellation and cleanup step has completed.
            MultiFileCc3dOutcome outcome = primary is not null
                ? MultiFileCc3dOutcome.Failed
                : outcomeCompleted ? MultiFileCc3dOutcome.Completed
                : run.Output?.LayerSkipped == true ? MultiFileCc3dOutcome.SkippedLayerConditions
                : run.Output?.Empty == true ? MultiFileCc3dOutcome.Empty
                : MultiFileCc3dOutcome.Interrupted;
            // The lease is released and _active cleared before the callbacks run, so a callback
            // may start a new run. ReferenceEquals keeps a newer run from being cleared.
            run.Lease.Dispose();
            lock (_stateGate)
            {
                if (ReferenceEquals(_active, run)) _active = null;
            }
            run.Cancellation.Dispose();
            if (primary is not null)
            {
                try { failed?.Invoke(primary); }
                catch { /* The UI has its own observer; do not replace the board result. */ }
            }
            try { finished?.Invoke(outcome == MultiFileCc3dOutcome.Completed); }
            catch { /* The UI observer cannot change the already closed board outcome. */ }
            try { completed?.Invoke(outcome); }
            catch { /* Queue continuation must not replace the closed board result. */ }
            // Completion is never faulted. Callers of CurrentRun learn only that every cleanup
            // step and callback has finished.
            run.Completion.TrySetResult();
        }
    }
}
