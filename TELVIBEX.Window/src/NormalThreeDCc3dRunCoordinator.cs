/*
 * Runs at most one CC3D job at a time, either a red-light preview or a mark, and owns its
 * cancellation, stop and failure reporting. TryStartOwned claims the single slot under _stateGate.
 * RunAsync then takes a launch lease from LaserOperationLaunchGate, builds and optionally prepares
 * the request, and executes it while a polling safety monitor races the executor. TryStopOwned
 * cancels the run's token and starts one executor StopAsync per run, kept as StopTask.
 * CloseOwnedStopsAsync closes further stops and waits for that one before the slot is released.
 * The first failure recorded becomes primary, later ones are attached as evidence, and the primary
 * is reported once through executionFailed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Laser.Protocol.CC3D;
namespace TELVIBEX.Window;
internal sealed class NormalThreeDCc3dRunCoordinator
{
    private readonly INormalThreeDCc3dExecutor _executor;
    /// <summary>
    /// Validated by the constructor to lie between 1 and 5000 milliseconds; it is the delay between
    /// safety reads in MonitorSafetyAsync.
    /// </summary>
    private readonly int _safetyPollIntervalMilliseconds;
    private CancellationTokenSource? _activeCancellation;
    /// <summary>
    /// Holds per-run flags that stop requests set and that delegates from
    /// CaptureOriginReturnRequest and CapturePreviewCenterRequest read. It is replaced on each
    /// start and cleared when the run ends.
    /// </summary>
    private OriginReturnIntent? _activeOriginReturnIntent;
    /// <summary>
    /// Assigned only after RunAsync has returned its task, and only if that run still holds the
    /// slot, so IsActive reports false during the short window between claiming and assigning.
    /// </summary>
    private Task? _activeTask;
    /// <summary>
    /// The single run slot. While it is non-null, TryStartOwned refuses new starts, and only the
    /// run stored here clears it.
    /// </summary>
    private OwnedRun? _activeOwnedRun;
    /// <summary>
    /// Never cleared, so IsLatestRun can still tell whether a newer run has started after this one
    /// finished.
    /// </summary>
    private OwnedRun? _lastOwnedRun;
    private CC3DExecutionMode? _activeMode;
    /// <summary>
    /// Guards every active-run field together with OwnedRun.StopTask and StopClosed, so a stop and
    /// the run's close cannot interleave halfway.
    /// </summary>
    private readonly object _stateGate = new();
    /// <summary>
    /// Set permanently by StopForShutdown, unlike _windowCloseCommitted, which
    /// CancelWindowCloseCommit can undo.
    /// </summary>
    private bool _shutdownRequested;
    private bool _windowCloseCommitted;

    /// <summary>
    /// The flags are ints so Interlocked.Exchange can set them and Volatile.Read can read them
    /// across threads. Delegates bound to Read keep reading this instance even after the
    /// coordinator has dropped it.
    /// </summary>
    sealed class OriginReturnIntent
    {
        internal int Requested;
        internal int PreviewCenterRequested;
        internal bool Read() => Volatile.Read(ref Requested) != 0;
        internal bool ReadPreviewCenter() => Volatile.Read(ref PreviewCenterRequested) != 0;
    }

    /// <summary>
    /// Per-run identity and result. The coordinator compares runs by reference, so a stale handle
    /// can never stop or clear a newer run.
    /// </summary>
    internal sealed class OwnedRun
    {
        internal const string AdditionalFailuresKey = "CC3D.NormalRun.AdditionalFailures";
        internal readonly CancellationTokenSource Cancellation;
        internal readonly CC3DExecutionMode Mode;
        private readonly object _failureGate = new();
        private readonly List<Exception> _additionalFailures = new();
        private Exception? _failure;
        /// <summary>
        /// StopTask and StopClosed are only read or written under the coordinator's _stateGate.
        /// </summary>
        internal Task? StopTask;
        internal bool StopClosed;
        /// <summary>
        /// Assigned by TryStartOwned once RunAsync returns, before the caller receives this object.
        /// </summary>
        internal Task Completion { get; set; } = null!;
        internal Exception? Failure => Volatile.Read(ref _failure);
        internal OwnedRun(CC3DExecutionMode mode, CancellationTokenSource cancellation) { Mode = mode; Cancellation = cancellation; }
        /// <summary>
        /// A cancellation of this run's own token is passed through
        /// TiledMarkingErrorText.CancellationFailure. A null result means the cancellation is not
        /// treated as a failure, and nothing is recorded. The first error stored becomes primary,
        /// and later distinct errors are appended once each by reference. For example, recording A,
        /// then B, then A again leaves A as primary and [B] as additional. The return value is the
        /// error as stored, which may be the projected one.
        /// </summary>
        internal Exception? RecordFailure(Exception error)
        {
            if (error is null) return null;
            Exception? cancellationEvidence = null;
            lock (_failureGate)
            {
                if (error is OperationCanceledException && Cancellation.IsCancellationRequested)
                {
                    Exception? projected = TiledMarkingErrorText.CancellationFailure(error);
                    if (projected is null) return null;
                    cancellationEvidence = error;
                    error = projected;
                }
                // CompareExchange returns the previous value, so a null here means this error has
                // just become primary.
                Exception? first = Interlocked.CompareExchange(ref _failure, error, null);
                if (first is not null && !ReferenceEquals(first, error) && !_additionalFailures.Exists(item => ReferenceEquals(item, error)))
                {
                    _additionalFailures.Add(error);
                }
            }
            // Evidence is written outside _failureGate, so logging never runs while the lock is
            // held.
            if (cancellationEvidence is not null)
            {
                TiledMarkingErrorText.RecordCancellationEvidence(cancellationEvidence, "UI.CC3D.TilingCancellationFault");
            }
            return error;
        }
        /// <summary>
        /// The additional errors are attached to the primary's Data under AdditionalFailuresKey
        /// before executionFailed sees it. Nothing happens when there is no primary or no
        /// additional error.
        /// </summary>
        internal void PreserveAdditionalFailureEvidence()
        {
            Exception[] additional;
            lock (_failureGate)
            {
                additional = _additionalFailures.ToArray();
            }
            Exception? primary = Failure;
            if (primary is null || additional.Length == 0)
            {
                return;
            }
            primary.Data[AdditionalFailuresKey] = new AggregateException(
                "Additional failures observed while the owned CC3D run stopped.",
                additional);
            // Each write is isolated, so a failing log call cannot keep the remaining failures
            // from being logged.
            foreach (Exception failure in additional)
            {
                try
                {
                    TELVIBEX.Core.Diagnostics.HardwareRuntimeLog.Write(
                        "UI.3D.CC3DAdditionalFailure",
                        data: new System.Collections.Generic.Dictionary<string, object?>
                        {
                            ["primaryType"] = primary.GetType().FullName,
                            ["primaryMessage"] = primary.Message,
                            ["diagnosticKey"] = AdditionalFailuresKey
                        },
                        exception: failure);
                    TiledMarkingErrorText.RecordCancellationEvidence(failure, "UI.CC3D.TilingCancellationFault");
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Replaces the primary only if it is still `original`, so a different error that won the
        /// slot first is kept.
        /// </summary>
        internal void EnrichFailure(Exception original, Exception detailed) => Interlocked.CompareExchange(ref _failure, detailed, original);
    }
    internal NormalThreeDCc3dRunCoordinator(
        INormalThreeDCc3dExecutor executor,
        int safetyPollIntervalMilliseconds = 25)
    {
        _executor = executor ?? throw new ArgumentNullException(nameof(executor));
        if (safetyPollIntervalMilliseconds is < 1 or > 5000)
        {
            throw new ArgumentOutOfRangeException(nameof(safetyPollIntervalMilliseconds));
        }
        _safetyPollIntervalMilliseconds = safetyPollIntervalMilliseconds;
    }
    internal bool IsPreviewActive => IsActive(CC3DExecutionMode.RedLightPreview);
    internal bool IsMarkActive => IsActive(CC3DExecutionMode.Mark);
    /// <summary>
    /// Requires both a matching mode and an assigned task that has not completed. A run that has
    /// been claimed but whose task is not yet assigned counts as inactive.
    /// </summary>
    private bool IsActive(CC3DExecutionMode mode)
    {
        lock (_stateGate) return _activeMode == mode && _activeTask is { IsCompleted: false };
    }
    internal Task CurrentRun
    {
        // Returns an already completed task when idle, so callers can always await it.
        get { lock (_stateGate) return _activeTask ?? Task.CompletedTask; }
    }
    /// <summary>
    /// When idle, the returned delegate always answers false. Otherwise it is bound to the current
    /// run's intent and keeps reporting that run's flag, even after a later run has started.
    /// </summary>
    internal Func<bool> CaptureOriginReturnRequest()
    {
        lock (_stateGate)
        {
            OriginReturnIntent? intent = _activeOriginReturnIntent;
            return intent is null ? () => false : intent.Read;
        }
    }
    internal Func<bool> CapturePreviewCenterRequest()
    {
        lock (_stateGate)
        {
            OriginReturnIntent? intent = _activeOriginReturnIntent;
            return intent is null ? () => false : intent.ReadPreviewCenter;
        }
    }
    /// <summary>
    /// Same as TryStartOwned, with the run handle discarded.
    /// </summary>
    internal bool TryStart(
        CC3DExecutionMode mode,
        string operation,
        Func<CC3DExecutionRequest?> requestFactory,
        IDisposable? routedLaunchLease,
        Action<string> gateRejected,
        Action<Exception> executionFailed,
        Func<NormalThreeDCc3dSafetyState>? safetyStateProvider = null,
        Func<CC3DExecutionRequest, CancellationToken, Task>? prepareBeforeExecute = null)
    {
        return TryStartOwned(
            mode,
            operation,
            requestFactory,
            routedLaunchLease,
            gateRejected,
            executionFailed,
            out _,
            safetyStateProvider,
            prepareBeforeExecute);
    }
    /// <summary>
    /// Returns false without side effects when shutdown is requested, a window close is committed
    /// or a run already holds the slot. The slot is claimed under the lock before RunAsync starts,
    /// so concurrent starts cannot both succeed.
    /// </summary>
    internal bool TryStartOwned(
        CC3DExecutionMode mode,
        string operation,
        Func<CC3DExecutionRequest?> requestFactory,
        IDisposable? routedLaunchLease,
        Action<string> gateRejected,
        Action<Exception> executionFailed,
        out OwnedRun? owned,
        Func<NormalThreeDCc3dSafetyState>? safetyStateProvider = null,
        Func<CC3DExecutionRequest, CancellationToken, Task>? prepareBeforeExecute = null)
    {
        ArgumentNullException.ThrowIfNull(requestFactory);
        owned = null;
        CancellationTokenSource cancellation;
        Task operationTask;
        lock (_stateGate)
        {
            if (_shutdownRequested || _windowCloseCommitted || _activeOwnedRun is not null)
            {
                return false;
            }
            cancellation = new CancellationTokenSource();
            owned = new OwnedRun(mode, cancellation);
            _activeOwnedRun = owned;
            _lastOwnedRun = owned;
            _activeCancellation = cancellation;
            _activeOriginReturnIntent = new OriginReturnIntent();
            _activeMode = mode;
        }
        // Called outside the lock because RunAsync can run synchronously up to its first real
        // await. If it finishes entirely there, its cleanup has already cleared the slot, and the
        // check below avoids storing a finished task as active.
        operationTask = RunAsync(
            mode,
            operation,
            requestFactory,
            routedLaunchLease,
            owned,
            gateRejected,
            executionFailed,
            safetyStateProvider,
            prepareBeforeExecute);
        owned.Completion = operationTask;
        lock (_stateGate)
        {
            if (ReferenceEquals(_activeOwnedRun, owned))
            {
                _activeTask = operationTask;
            }
        }
        return true;
    }
    /// <summary>
    /// Never lets the run's own failures escape. They go to owned and then to executionFailed. Only
    /// an exception thrown while handling a failure is rethrown, and only after cleanup.
    /// </summary>
    private async Task RunAsync(
        CC3DExecutionMode mode,
        string operation,
        Func<CC3DExecutionRequest?> requestFactory,
        IDisposable? routedLaunchLease,
        OwnedRun owned,
        Action<string> gateRejected,
        Action<Exception> executionFailed,
        Func<NormalThreeDCc3dSafetyState>? safetyStateProvider,
        Func<CC3DExecutionRequest, CancellationToken, Task>? prepareBeforeExecute)
    {
        CancellationTokenSource cancellation = owned.Cancellation;
        Exception? callbackFailure = null;
        try
        {
            try
            {
                // A preview needs only red-light capability. Every other mode asks the gate for
                // mark-capable work.
                TELVIBEX.Common.LaserOperationCapability launchCapability = mode == CC3DExecutionMode.RedLightPreview
                    ? TELVIBEX.Common.LaserOperationCapability.RedLight
                    : TELVIBEX.Common.LaserOperationCapability.MarkCapableWork;
                bool accepted = await TELVIBEX.Common.LaserOperationLaunchGate.TryRunWithLeaseAsync(
                    operation,
                    launchCapability,
                    async operationLease =>
                    {
                        try
                        {
                            CC3DExecutionRequest? request = requestFactory();
                            // A null request ends the run quietly, with no failure recorded.
                            if (request is null)
                            {
                                return;
                            }

                            if (prepareBeforeExecute is not null)
                            {
                                // The lease is visible to the preparation step only while it runs
                                // and is cleared even if preparation throws.
                                request.PreparationLease = operationLease;
                                try { await prepareBeforeExecute(request, cancellation.Token).ConfigureAwait(false); }
                                finally { request.PreparationLease = null; }
                            }
                            // A stop issued during preparation prevents execution from starting.
                            cancellation.Token.ThrowIfCancellationRequested();
                            await ExecuteWithSafetyMonitorAsync(
                                request,
                                operationLease,
                                owned,
                                safetyStateProvider)
                                .ConfigureAwait(false);
                        }
                        catch (OperationCanceledException error)
                            when (cancellation.IsCancellationRequested)
                        {
                            owned.RecordFailure(error);
                            throw;
                        }
                        catch (Exception error)
                        {
                            owned.RecordFailure(error);
                            throw;
                        }
                        finally
                        {
                            // Waits for any stop already in flight before the callback returns to
                            // the gate, and closes the run to new stops.
                            await CloseOwnedStopsAsync(owned).ConfigureAwait(false);
                        }
                    },
                    routedLaunchLease)
                    .ConfigureAwait(false);
                // A rejected launch reports the operation currently holding the gate, or this
                // operation when the gate reports none.
                if (!accepted)
                {
                    gateRejected?.Invoke(
                        TELVIBEX.Common.LaserOperationLaunchGate.CurrentOperation
                        ?? operation);
                }
            }
            catch (OperationCanceledException error)
                when (cancellation.IsCancellationRequested)
            {
                // Errors rethrown by the callback reach here again. RecordFailure skips an
                // exception it already holds by reference.
                owned.RecordFailure(error);
            }
            catch (Exception error)
            {
                owned.RecordFailure(error);
            }
        }
        catch (Exception error)
        {
            callbackFailure = error;
        }
        // Also covers a run whose callback never ran, such as a gate rejection. It marks the run
        // closed and waits for any stop already started.
        await CloseOwnedStopsAsync(owned).ConfigureAwait(false);
        try
        {
            // Evidence is attached before the primary failure is handed to executionFailed.
            owned.PreserveAdditionalFailureEvidence();
            Exception? failure = owned.Failure;
            if (failure is not null)
            {
                executionFailed?.Invoke(failure);
            }
        }
        finally
        {
            lock (_stateGate)
            {
                // A run clears only its own slot, so a late finish never wipes a newer run's
                // state.
                if (ReferenceEquals(_activeOwnedRun, owned))
                {
                    _activeOwnedRun = null;
                    _activeCancellation = null;
                    _activeOriginReturnIntent = null;
                    _activeTask = null;
                    _activeMode = null;
                }
            }
            // Disposed after the slot is cleared. A stop that captured this run earlier may still
            // call Cancel, which TryCancel tolerates.
            cancellation.Dispose();
        }

        if (callbackFailure is not null)
        {
            ExceptionDispatchInfo.Capture(callbackFailure).Throw();
        }
    }
    /// <summary>
    /// Without a provider, the executor runs unmonitored. Otherwise a safety failure found before
    /// or during execution records the failure, stops the executor and ends in a
    /// NormalThreeDCc3dSafetyException.
    /// </summary>
    private async Task ExecuteWithSafetyMonitorAsync(
        CC3DExecutionRequest request,
        IDisposable operationLease,
        OwnedRun owned,
        Func<NormalThreeDCc3dSafetyState>? safetyStateProvider)
    {
        CancellationTokenSource runCancellation = owned.Cancellation;
        if (safetyStateProvider is null)
        {
            await _executor.ExecuteAsync(request, operationLease, runCancellation.Token).ConfigureAwait(false);
            return;
        }

        // The second argument tells the safety state whether a device correction grid plan will be
        // checked again later.
        NormalThreeDCc3dSafetyException? initialSafetyFailure =
            ReadSafetyFailure(safetyStateProvider, request.Mode, request.DeviceCorrectionGridPlan is not null);
        if (initialSafetyFailure is not null)
        {
            owned.RecordFailure(initialSafetyFailure);
            await StopSafelyAsync(owned).ConfigureAwait(false);
            throw initialSafetyFailure;
        }
        using CancellationTokenSource monitorCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            runCancellation.Token);
        Task<NormalThreeDCc3dSafetyException> safetyMonitor = MonitorSafetyAsync(
            safetyStateProvider,
            request.Mode,
            request.DeviceCorrectionGridPlan is not null,
            monitorCancellation.Token);
        // An eager provider can already prove that acquisition would abort.
        // Do not fetch geometry or construct a transport command first.
        if (safetyMonitor.IsCompleted)
        {
            // The monitor's first read happens before its first await, so a failing state
            // completes the task synchronously and the executor is never started.
            NormalThreeDCc3dSafetyException launchFailure = await safetyMonitor.ConfigureAwait(false);
            owned.RecordFailure(launchFailure);
            await StopSafelyAsync(owned).ConfigureAwait(false);
            throw launchFailure;
        }
        try
        {
            Task execution = _executor.ExecuteAsync(request, operationLease, runCancellation.Token);
            // Whichever finishes first decides the path: a safety failure, or the execution's own
            // result.
            Task completed = await Task.WhenAny(execution, safetyMonitor).ConfigureAwait(false);
            if (ReferenceEquals(completed, safetyMonitor))
            {
                NormalThreeDCc3dSafetyException? launchFailure;
                try
                {
                    // The monitor can also finish by cancellation when the run was stopped. Then
                    // the execution is drained and the cancellation rethrown.
                    launchFailure = await safetyMonitor.ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (runCancellation.IsCancellationRequested)
                {
                    await DrainCancelledExecutionAsync(execution, runCancellation, preserveFailure: true, owned).ConfigureAwait(false);
                    throw;
                }
                owned.RecordFailure(launchFailure);
                await StopSafelyAsync(owned).ConfigureAwait(false);
                // The executor is stopped first, so the drain waits for an ending execution. Its
                // failure is folded into a detailed exception that replaces the primary only if it
                // is still the launch failure.
                Exception? drainFailure = await DrainCancelledExecutionAsync(
                    execution, runCancellation, preserveFailure: true, owned).ConfigureAwait(false);
                NormalThreeDCc3dSafetyException detailed = launchFailure.WithExecutionFailure(drainFailure);
                owned.EnrichFailure(launchFailure, detailed);
                throw detailed;
            }
            await execution.ConfigureAwait(false);
        }
        finally
        {
            // The monitor is always cancelled and awaited, so no poll outlives the method. A
            // failure it returns after execution has already won is not used.
            try { monitorCancellation.Cancel(); }
            catch (ObjectDisposedException) { }
            try { await safetyMonitor.ConfigureAwait(false); }
            catch (OperationCanceledException)
                when (monitorCancellation.IsCancellationRequested) { }
        }
    }

    /// <summary>
    /// Checks the safety state, then waits one interval before checking again. For example, with 25
    /// milliseconds it reads the state roughly 40 times per second. It returns the first failure
    /// seen, and throws OperationCanceledException once the token is cancelled.
    /// </summary>
    private async Task<NormalThreeDCc3dSafetyException> MonitorSafetyAsync(
        Func<NormalThreeDCc3dSafetyState> safetyStateProvider,
        CC3DExecutionMode mode,
        bool correctionWillBeRevalidated,
        CancellationToken cancellationToken)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            NormalThreeDCc3dSafetyException? failure = ReadSafetyFailure(
                safetyStateProvider, mode, correctionWillBeRevalidated);
            if (failure is not null)
            {
                return failure;
            }
            await Task.Delay(_safetyPollIntervalMilliseconds, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// An exception from the provider is turned into a safety failure, so an unreadable state
    /// aborts the run just as an unsafe state does.
    /// </summary>
    private static NormalThreeDCc3dSafetyException? ReadSafetyFailure(
        Func<NormalThreeDCc3dSafetyState> safetyStateProvider,
        CC3DExecutionMode mode,
        bool correctionWillBeRevalidated)
    {
        try
        {
            return safetyStateProvider().GetFailure(mode, correctionWillBeRevalidated, false);
        }
        catch (Exception couldNotRead)
        {
            return new NormalThreeDCc3dSafetyException(
                "Unable to read the active CC3D board safety state.",
                couldNotRead);
        }
    }

    /// <summary>
    /// Returns null when execution finishes normally. Errors are absorbed only when the run was
    /// cancelled, and any other error propagates. With preserveFailure, the error is recorded; a
    /// cancellation returns whatever RecordFailure returns, which may be a projected exception or
    /// null.
    /// </summary>
    private static async Task<Exception?> DrainCancelledExecutionAsync(
        Task execution,
        CancellationTokenSource runCancellation,
        bool preserveFailure = false,
        OwnedRun? owned = null)
    {
        try
        {
            await execution.ConfigureAwait(false);
            return null;
        }
        catch (OperationCanceledException error) when (runCancellation.IsCancellationRequested)
        {
            return preserveFailure ? owned?.RecordFailure(error) : null;
        }
        catch (Exception error) when (runCancellation.IsCancellationRequested)
        {
            if (preserveFailure) owned?.RecordFailure(error);
            return preserveFailure ? error : null;
        }
    }
    /// <summary>
    /// Requests a stop without an origin return and waits for the run's stop task, whether this
    /// call started it or an earlier stop did.
    /// </summary>
    private async Task StopSafelyAsync(OwnedRun owned)
    {
        TryStopOwned(owned, owned.Mode, false);
        Task? stopTask;
        lock (_stateGate) { stopTask = owned.StopTask; }
        if (stopTask is not null) await stopTask.ConfigureAwait(false);
    }
    internal bool TryStopPreview(bool returnGalvoCenter = false)
        => TryStopOwned(null, CC3DExecutionMode.RedLightPreview, true, returnGalvoCenter);
    internal bool TryStopPreview(OwnedRun? owned, bool returnGalvoCenter = false)
        => owned is not null && TryStopOwned(owned, CC3DExecutionMode.RedLightPreview, true, returnGalvoCenter);
    internal bool TryStopMark()
        => TryStop(CC3DExecutionMode.Mark);
    private bool TryStop(CC3DExecutionMode mode)
        => TryStopOwned(null, mode, true);
    /// <summary>
    /// Returns false when no active run matches the mode or the expected handle. After the run is
    /// closed it returns true and does nothing. The first accepted call creates StopTask under the
    /// lock, so the executor's StopAsync runs at most once per run. Later calls may still raise the
    /// origin-return flag.
    /// </summary>
    private bool TryStopOwned(OwnedRun? expected, CC3DExecutionMode mode, bool requestOriginReturn, bool returnGalvoCenter = false)
    {
        OwnedRun? active;
        TaskCompletionSource<bool>? stopCompletion = null;
        lock (_stateGate)
        {
            active = _activeOwnedRun;
            if (active is null || active.Mode != mode
                || (expected is not null && !ReferenceEquals(expected, active)))
            {
                return false;
            }

            if (active.StopClosed)
            {
                return true;
            }

            if (requestOriginReturn)
            {
                // The intent is non-null here because it is set and cleared together with
                // _activeOwnedRun under this lock.
                Interlocked.Exchange(
                    ref _activeOriginReturnIntent!.Requested,
                    1);
            }

            if (active.StopTask is null)
            {
                // The galvo-centre request is honoured only by the first stop, and only if the run
                // has not already been cancelled.
                if (returnGalvoCenter && !active.Cancellation.IsCancellationRequested)
                {
                    Interlocked.Exchange(ref _activeOriginReturnIntent!.PreviewCenterRequested, 1);
                }
                // Return the local owner explicitly. Awaiting a class member
                // here can recapture the Window lifetime through its own task.
                stopCompletion = new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                active.StopTask = stopCompletion.Task;
            }
        }

        // Cancelling happens outside the lock. Any error is recorded on the run, and the executor
        // stop still starts in the finally.
        try { TryCancel(active.Cancellation); }
        catch (Exception error) { active.RecordFailure(error); }
        finally { if (stopCompletion is not null) _ = CompleteOwnedStopAsync(active, stopCompletion); }
        return true;
    }
    internal bool IsLatestRun(OwnedRun owned)
    {
        // Compared against _lastOwnedRun, which outlives the run, so this stays accurate after the
        // run has finished.
        lock (_stateGate) return ReferenceEquals(_lastOwnedRun, owned);
    }
    /// <summary>
    /// Ignores a null handle or a non-preview run. The token cancels only this wait, not the run.
    /// The run's primary failure, if any, is rethrown once the run completes.
    /// </summary>
    internal async Task StopPreviewAndWaitAsync(OwnedRun owned, CancellationToken ct = default)
    {
        if (owned is null || owned.Mode != CC3DExecutionMode.RedLightPreview) return;
        TryStopOwned(owned, CC3DExecutionMode.RedLightPreview, true);
        await owned.Completion.WaitAsync(ct).ConfigureAwait(false);
        Exception? failure = owned.Failure;
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }
    /// <summary>
    /// StopTask always completes, because the result is set in finally. A failing executor stop is
    /// recorded on the run instead of leaving waiters hanging.
    /// </summary>
    private async Task CompleteOwnedStopAsync(OwnedRun owned, TaskCompletionSource<bool> completion)
    {
        try { await _executor.StopAsync().ConfigureAwait(false); }
        catch (OperationCanceledException error)
            when (owned.Cancellation.IsCancellationRequested)
        {
            owned.RecordFailure(error);
        }
        catch (Exception error) { owned.RecordFailure(error); }
        finally { completion.TrySetResult(true); }
    }

    /// <summary>
    /// After StopClosed is set under the lock, no new StopTask can be created, so the one captured
    /// here is the last.
    /// </summary>
    private async Task CloseOwnedStopsAsync(OwnedRun owned)
    {
        Task? stopTask;
        lock (_stateGate)
        {
            owned.StopClosed = true;
            stopTask = owned.StopTask;
        }
        if (stopTask is not null) await stopTask.ConfigureAwait(false);
    }
    /// <summary>
    /// Returns true when idle, and with commitWhenIdle also blocks further starts until
    /// CancelWindowCloseCommit. Otherwise it stops the active run without an origin return and
    /// returns false, so the caller can try again once the run has ended.
    /// </summary>
    internal bool TryPrepareForWindowClose(bool commitWhenIdle = false)
    {
        OwnedRun? active;
        lock (_stateGate)
        {
            active = _activeOwnedRun;
            if (active is null)
            {
                if (commitWhenIdle)
                {
                    _windowCloseCommitted = true;
                }
                return true;
            }
        }
        TryStopOwned(active, active.Mode, false);
        return false;
    }
    internal void CancelWindowCloseCommit()
    {
        lock (_stateGate) _windowCloseCommitted = false;
    }
    /// <summary>
    /// The shutdown flag is permanent. The calling thread blocks for up to five seconds on the
    /// executor stop, not on the whole run. It returns false on timeout or if waiting throws. A run
    /// that ended in the meantime yields a completed task and true.
    /// </summary>
    internal bool StopForShutdown()
    {
        OwnedRun? active;
        lock (_stateGate)
        {
            _shutdownRequested = true;
            active = _activeOwnedRun;
        }
        if (active is null)
        {
            return true;
        }
        TryStopOwned(active, active.Mode, false);
        Task stopTask;
        lock (_stateGate) { stopTask = active.StopTask ?? Task.CompletedTask; }
        try { return stopTask.Wait(TimeSpan.FromSeconds(5)); }
        catch { return false; }
    }
    /// <summary>
    /// A source that RunAsync has already disposed is ignored, because a late stop may still reach
    /// it.
    /// </summary>
    private static void TryCancel(CancellationTokenSource? cancellation)
    {
        try
        {
            cancellation?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }
}
