/*
 * Tracks the lifecycle of one marking run. A phase field guarded by a single lock moves from
 * running, through a stop request or natural finishing, to completion, and it decides whether a
 * queued restart may follow. Stop handling goes through a task completion source:
 * TryBeginStopDispatch marks the stop, FinishStopDispatchAsync awaits the stop work and records
 * failures, and BeginFinishingAsync and CompleteAndTakeQueuedRestartAsync wait on that task before
 * the run completes. Failures are forwarded to an optional production log, and origin-return
 * failures are remembered by reference so callers can ask whether they were already reported. The
 * file also holds the cache-key records for wrapped mark builds and a command whose CanExecute
 * always returns true.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.Json;
using System.Windows.Media.Animation;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Topology;
using TELVIBEX.Exchange;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Interaction;
using TELVIBEX.Resources.Localization;
using Microsoft.Win32;

namespace TELVIBEX.Window
{
    public partial class MainWindowProcessingParameterBar : UserControl
    {
        /// <summary>
        /// One instance per run. It owns LoopCts and the operation lease, and Dispose releases
        /// both. The phase, the restart flags, the stop failure and the reported-failure set are
        /// read and written only under _stateLock.
        /// </summary>
        internal sealed class MarkRunContext : IDisposable
        {
            /// <summary>
            /// Finished stays null while the round is running, so RepeatRoundElapsed measures
            /// against the elapsed time the caller passes in.
            /// </summary>
            private sealed record RoundTiming(TimeSpan Started, TimeSpan? Finished);

            /// <summary>
            /// Reference equality keeps distinct exception instances apart even when an exception
            /// type overrides Equals.
            /// </summary>
            private readonly HashSet<Exception> _reportedOriginFailures =
                new(ReferenceEqualityComparer.Instance);
            /// <summary>
            /// Records both the raw error and its resolved form, so WasOriginReturnFailureReported
            /// recognises either one later. The failure is then logged as an output failure, which
            /// still produces a log entry when Resolve returns null.
            /// </summary>
            internal void ObserveReportedOriginReturnFailure(Exception error)
            {
                if (error == null) return;
                var resolved = MarkingCancellationFailure.Resolve(error);
                lock (_stateLock)
                {
                    _reportedOriginFailures.Add(error);
                    if (resolved != null) _reportedOriginFailures.Add(resolved);
                }
                ObserveProductionFailure(resolved ?? error, outputFailure: true);
            }
            /// <summary>
            /// Matches the error itself or its direct InnerException only, one level deep. A
            /// wrapper around a wrapper of a reported failure returns false, and null always
            /// returns false.
            /// </summary>
            internal bool WasOriginReturnFailureReported(Exception? error)
            {
                lock (_stateLock)
                    return error != null && (_reportedOriginFailures.Contains(error)
                        || error.InnerException is not null
                        && _reportedOriginFailures.Contains(error.InnerException));
            }
            internal TELVIBEX.Core.Diagnostics.ProductionLogRunSession? ProductionLog { get; set; }
            internal bool InterruptedBeforeFinishing
            {
                get { lock (_stateLock) return _interruptedBeforeFinishing; }
            }
            /// <summary>
            /// Nothing is logged when there is no log session. When Resolve yields null, a stop or
            /// output failure is still logged through a synthetic InvalidOperationException that
            /// wraps the original; any other unresolved failure is dropped.
            /// </summary>
            internal void ObserveProductionFailure(Exception? error, bool stopFailure = false,
                bool outputFailure = false)
            {
                if (ProductionLog is null || error is null) return;
                var resolved = MarkingCancellationFailure.Resolve(error);
                if (resolved is null && (stopFailure || outputFailure))
                    resolved = new InvalidOperationException(
                        stopFailure
                            ? "CC3D stop cleanup did not complete."
                            : "CC3D origin return did not complete.",
                        error);
                if (resolved is null) return;
                // Known execution text wins. Without it, owned output failures get the generic
                // localized mark-failed text, and other failures pass null to ObserveFailure.
                var known = OperatorErrorText.FormatKnownExecutionFailure(resolved);
                // Preserve the actionable CC3D diagnostics in retained evidence;
                // operator surfaces still use the bounded summaries when present.
                if (known is null && resolved is NormalThreeDCc3dSafetyException)
                    known = OperatorErrorText.Format(resolved);
                // The OwnedOutputFailure key is checked on both the resolved and the original
                // exception, because Resolve may return a different instance than it was given.
                var ownedOutputFailure = stopFailure || outputFailure
                    || resolved.Data["CC3D.Tiling.CancellationEvidence"] is Exception
                    || resolved.Data["CC3D.Tiling.OwnedOutputFailure"] is true
                    || error.Data["CC3D.Tiling.OwnedOutputFailure"] is true;
                ProductionLog.ObserveFailure(known ?? (ownedOutputFailure
                    ? Tr.T("MW_MarkFailed")
                    : null));
            }
            /// <summary>
            /// A null stop counts as already finished. The finally block fires the dispatch
            /// completion even when the stop faults or is cancelled, so awaiters of the dispatch
            /// task are always released.
            /// </summary>
            internal async Task FinishStopDispatchAsync(Task? stop)
            {
                try
                {
                    if (stop is not null) await stop.ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // For a faulted task, stop.Exception is the AggregateException holding every
                    // fault, not the single one rethrown by await. For a cancelled task it is
                    // null, so the caught exception is recorded instead.
                    RecordStopFailure(stop?.Exception ?? ex);
                }
                finally
                {
                    FinishStopDispatch();
                }
            }
            /// <summary>
            /// RunContinuationsAsynchronously keeps code awaiting this task from running inline on
            /// the thread that calls FinishStopDispatch. TrySetResult makes repeated completion
            /// harmless.
            /// </summary>
            private readonly TaskCompletionSource<bool> _stopDispatchCompleted =
                new(TaskCreationOptions.RunContinuationsAsynchronously);
            private readonly object _stateLock = new();
            private bool _interruptedBeforeFinishing;
            private Exception? _stopFailure;
            /// <summary>
            /// A stop moves Running to StopRequested, and finishing moves Running to
            /// NaturalFinishing. Whichever of these happens second leads to StoppedFinishing.
            /// CompleteAndTakeQueuedRestart sets Completed from any phase.
            /// </summary>
            private const int Running = 0;
            private const int StopRequested = 1;
            private const int NaturalFinishing = 2;
            private const int StoppedFinishing = 3;
            private const int Completed = 4;
            private int _phase;
            /// <summary>
            /// Once a stop failure or BeginFinishingAsync(false) clears this flag, nothing sets it
            /// again, so no later restart can be queued or taken.
            /// </summary>
            private bool _allowRestartAfterFinishing = true;
            private bool _restartAfterFinishing;
            private bool _returnOriginRequested;

            public MarkRunContext(long id, IReadOnlyList<LaserBoardConnection> targets,
                                   string diagnosticId, IDisposable? operationLease)
            {
                Id = id;
                // A null target list becomes an empty array, so Targets is never null.
                Targets = targets ?? Array.Empty<LaserBoardConnection>();
                DiagnosticId = diagnosticId;
                LoopCts = new CancellationTokenSource();
                _operationLease = operationLease;
            }

            public long Id { get; }
            public IReadOnlyList<LaserBoardConnection> Targets { get; }
            public string DiagnosticId { get; }
            public CancellationTokenSource LoopCts { get; }
            internal bool IsPreparingGeometry { get; set; }
            public bool ReturnOriginRequested
            {
                get { lock (_stateLock) return _returnOriginRequested; }
            }

            public int CompletedRounds { get; set; }
            /// <summary>
            /// Swapping in a whole new record means a reader never pairs the start of one round
            /// with the finish of another.
            /// </summary>
            internal void BeginRepeatRound(TimeSpan elapsed) =>
                Volatile.Write(ref _roundTiming, new RoundTiming(elapsed, null));

            internal void FinishRepeatRound(TimeSpan elapsed)
            {
                var timing = Volatile.Read(ref _roundTiming);
                if (timing is not null)
                    Volatile.Write(ref _roundTiming, timing with { Finished = elapsed });
            }

            /// <summary>
            /// Example: a round started at 10 s is still unfinished when the caller passes 25 s, so
            /// the result is 15 s. Once it finishes at 20 s, the result is 10 s whatever is passed.
            /// Before any round has begun, it returns zero.
            /// </summary>
            internal TimeSpan RepeatRoundElapsed(TimeSpan elapsed)
            {
                var timing = Volatile.Read(ref _roundTiming);
                return timing is null ? TimeSpan.Zero : (timing.Finished ?? elapsed) - timing.Started;
            }
            public IDisposable? OperationLease => Volatile.Read(ref _operationLease);
            /// <summary>
            /// Exchanging the lease with null disposes it at most once across repeated Dispose
            /// calls, and OperationLease reads null afterwards.
            /// </summary>
            public void Dispose()
            {
                LoopCts.Dispose();
                Interlocked.Exchange(ref _operationLease, null)?.Dispose();
            }
            internal Exception? StopFailure
            {
                get { lock (_stateLock) return _stopFailure; }
            }
            /// <summary>
            /// A stop failure cancels any queued restart and blocks future ones. Failures
            /// accumulate: the first is stored as is, the same instance again is kept unchanged,
            /// and each different one is combined with the previous value into a new, nested
            /// AggregateException.
            /// </summary>
            internal void RecordStopFailure(Exception error)
            {
                if (error is null) return;
                lock (_stateLock)
                {
                    _allowRestartAfterFinishing = false;
                    _restartAfterFinishing = false;
                    _stopFailure = _stopFailure is null ? error
                        : ReferenceEquals(_stopFailure, error) ? error
                        : new AggregateException(_stopFailure, error);
                }
            }
            private IDisposable? _operationLease;
            private RoundTiming? _roundTiming;

            /// <summary>
            /// Succeeds only from Running or NaturalFinishing. A second stop, or a stop after
            /// completion, returns false and leaves the return-origin request unchanged. Stopping
            /// while running marks the run as interrupted; stopping during natural finishing does
            /// not. Either way, any queued restart is dropped.
            /// </summary>
            public bool TryBeginStopDispatch(bool returnOrigin = false)
            {
                lock (_stateLock)
                {
                    if (_phase is not (Running or NaturalFinishing)) return false;
                    _interruptedBeforeFinishing |= _phase == Running;
                    _phase = _phase == Running ? StopRequested : StoppedFinishing;
                    _returnOriginRequested = returnOrigin;
                    _restartAfterFinishing = false;
                }
                return true;
            }

            /// <summary>
            /// True while running or while a stop is pending. False during natural finishing and
            /// after completion.
            /// </summary>
            internal bool IsStopOrStoppingForHotkey
            {
                get
                {
                    lock (_stateLock)
                        return _phase is Running or StopRequested or StoppedFinishing;
                }
            }

            /// <summary>
            /// Queues at most one restart, and only while finishing naturally, while restarts are
            /// still allowed and while the loop token is not cancelled. A later stop clears the
            /// queued restart.
            /// </summary>
            public bool TryQueueRestartAfterNaturalFinishing()
            {
                lock (_stateLock)
                {
                    if (_phase != NaturalFinishing || _restartAfterFinishing
                        || !_allowRestartAfterFinishing || LoopCts.IsCancellationRequested)
                        return false;
                    _restartAfterFinishing = true;
                    return true;
                }
            }

            public void FinishStopDispatch() =>
                _stopDispatchCompleted.TrySetResult(true);

            /// <param name="allowRestart">
            /// False when the run is stopped by an external exclusive operation.
            /// A clock that already queued another auto-start round finishes its
            /// current round but must not test-cut the shared beam before that
            /// operation.
            /// </param>
            public Task BeginFinishingAsync(bool allowRestart = true)
            {
                // allowRestart is ANDed into the stored flag, so passing false is sticky. When a
                // stop dispatch is in flight, the returned task completes when FinishStopDispatch
                // runs; otherwise the returned task is already complete.
                bool dispatchInFlight;
                lock (_stateLock)
                {
                    _allowRestartAfterFinishing &= allowRestart;
                    if (!_allowRestartAfterFinishing) _restartAfterFinishing = false;
                    dispatchInFlight = _phase is StopRequested or StoppedFinishing;
                    _phase = dispatchInFlight ? StoppedFinishing : NaturalFinishing;
                }
                return dispatchInFlight ? _stopDispatchCompleted.Task : Task.CompletedTask;
            }

            /// <summary>
            /// Sets Completed unconditionally and consumes the queued restart. It returns true only
            /// if a restart is queued, restarts are still allowed and the loop was not cancelled.
            /// Clearing the flag makes a second call return false.
            /// </summary>
            public bool CompleteAndTakeQueuedRestart()
            {
                lock (_stateLock)
                {
                    _phase = Completed;
                    var restart = _restartAfterFinishing && _allowRestartAfterFinishing
                        && !LoopCts.IsCancellationRequested;
                    _restartAfterFinishing = false;
                    return restart;
                }
            }

            /// <summary>
            /// When a stop is pending, waits for the stop dispatch after releasing the lock and
            /// then completes. Otherwise it completes at once.
            /// </summary>
            public async Task<bool> CompleteAndTakeQueuedRestartAsync()
            {
                Task? dispatch;
                lock (_stateLock)
                {
                    if (_phase is not (StopRequested or StoppedFinishing))
                        return CompleteAndTakeQueuedRestart();
                    dispatch = _stopDispatchCompleted.Task;
                }
                await dispatch.ConfigureAwait(false);
                return CompleteAndTakeQueuedRestart();
            }
        }
        /// <summary>
        /// Cache key for a wrapped mark build: the document, its change stamp and revision, the
        /// selection mode, the body list, the laser type, the speed limits and the path direction.
        /// </summary>
        private sealed record WrappedMarkKey(
        Model Document,
        long ChangeStamp,
        long Revision,
        bool SelectedOnly,
        List<Body> Bodies,
        LaserPhysicalType LaserType,
        double MaxSpeed,
        double MinSpeed,
        bool ReversePath)
        {
            /// <summary>
            /// Record equality would compare the Bodies list by reference. Here the bodies are
            /// compared element by element, by reference and in order, and the document by
            /// identity. Double.Equals treats two NaN speeds as equal.
            /// </summary>
            internal bool Matches(WrappedMarkKey? other)
            {
                return other is not null
                    && ReferenceEquals(Document, other.Document)
                    && ChangeStamp == other.ChangeStamp
                    && Revision == other.Revision
                    && SelectedOnly == other.SelectedOnly
                    && LaserType == other.LaserType
                    && ReversePath == other.ReversePath
                    && MaxSpeed.Equals(other.MaxSpeed)
                    && MinSpeed.Equals(other.MinSpeed)
                    && Bodies.SequenceEqual(other.Bodies, ReferenceEqualityComparer.Instance);
            }
            /// <summary>
            /// Checks the key against live state: the document's current change stamp, the current
            /// laser type, the reverse-path setting and the given bodies. Revision and the speed
            /// limits are not compared here.
            /// </summary>
            internal bool IsCurrent(Model? document, bool selectedOnly, List<Body> bodies) =>
                ReferenceEquals(Document, document)
                && ChangeStamp == document.ChangeStamp
                && SelectedOnly == selectedOnly
                && LaserType == LaserDeviceState.CurrentType
                && ReversePath == SelectionSortService.Settings.ReversePath
                && Bodies.SequenceEqual(bodies, ReferenceEqualityComparer.Instance);
        }
        private sealed record WrappedMarkResult(
            List<TELVIBEXPenGroup> Groups,
            MarkBuildStatistics Statistics);
        private sealed record ContinuousMarkingProgress(int Copies, long Passes);
        private sealed partial class RelayCommand : ICommand
        {
            private readonly Action _exec;
            public RelayCommand(Action exec) => _exec = exec;
            /// <summary>
            /// The add and remove accessors discard handlers, and CanExecute always returns true,
            /// so this command never signals a change in executability.
            /// </summary>
            public event EventHandler? CanExecuteChanged { add { } remove { } }
            public bool CanExecute(object? parameter) => true;
        }
    }
}
