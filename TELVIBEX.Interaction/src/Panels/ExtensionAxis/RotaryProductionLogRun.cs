using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Laser;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis;

/// <summary>
/// The production log of one rotary CC3D batch: the run outcome, a count and mark time for each
/// workpiece whose output the board confirmed, the objects it carried and the layer IO events.
/// The run is ambient to the batch's flow, so the workpieces, the output host and the layer IO
/// reach it without being handed it. Nothing is logged outside a batch, for hardware dark runs
/// or without a context; a logging failure is traced and never changes the batch.
/// </summary>
internal static class RotaryProductionLogRun
{
    static readonly AsyncLocal<Run?> Ambient = new();

    /// <summary>
    /// Runs a batch under its own log. A batch started inside a logged batch logs into the outer
    /// one. The run is closed when the batch ends, as interrupted when it was cancelled.
    /// </summary>
    internal static async Task ExecuteAsync(object? owner, Func<Task> execute)
    {
        var run = Ambient.Value is null ? Run.TryStart(owner as ExtensionAxisMarkController) : null;
        if (run is null)
        {
            await execute();
            return;
        }

        Ambient.Value = run;
        try
        {
            await execute();
        }
        catch (Exception failure)
        {
            run.ObserveFailure(failure);
            throw;
        }
        finally
        {
            run.Complete();
            Ambient.Value = null;
        }
    }

    internal static void ObserveFailure(Exception error) => Ambient.Value?.ObserveFailure(error);

    internal static void ObserveCancellation() => Ambient.Value?.ObserveCancellation();

    /// <summary>A board that fails to stop leaves the machine in an unknown state: a machine error.</summary>
    internal static void ObserveCleanupFailure(Exception error) => Ambient.Value?.ObserveFailure(error);

    /// <summary>
    /// Disposes the board session once the batch has stopped it; a failure to release it is
    /// logged against the run and rethrown.
    /// </summary>
    internal static IAsyncDisposable ObserveSessionCleanup(IRotaryCc3dSession session)
        => new SessionCleanup(session, Ambient.Value);

    /// <summary>
    /// Starts a workpiece of the current run. The production clock runs while a workpiece's output
    /// is open or an input wait belongs to it; motion between workpieces is not counted.
    /// </summary>
    internal static Workpiece BeginWorkpiece() => new(Ambient.Value);

    /// <summary>Layer IO outputs and inputs of the batch, written to its log.</summary>
    internal static void RecordLayerEvent(ProductionLogRecord record) => Ambient.Value?.Record(record);

    /// <summary>
    /// A layer input wait: while it lasts, with an input configured, the production clock runs.
    /// </summary>
    internal static IDisposable ObserveLayerInputWait(bool hasInput)
    {
        var run = hasInput ? Ambient.Value : null;
        run?.EnterActive();
        return new ActiveScope(run);
    }

    internal sealed class Workpiece
    {
        private readonly Run? _run;
        private int _completed;

        internal Workpiece(Run? run)
        {
            _run = run;
            _run?.EnterActive();
        }

        /// <summary>
        /// The board confirmed the workpiece's whole output: it counts once, with its objects.
        /// </summary>
        public void Complete(MarkOutputAttribution? output)
        {
            if (Interlocked.Exchange(ref _completed, 1) != 0) return;
            _run?.CompleteWorkpiece(output);
        }
    }

    internal sealed class Run
    {
        private readonly ExtensionAxisMarkController? _owner;
        private readonly ProductionLogRunSession _log;
        private readonly ProductionLogWorkpieceSession _workpieces;
        private readonly CoreContext _context;
        private readonly long _initialCount;
        private readonly Stopwatch _active = new();
        private readonly object _gate = new();
        private int _activeReasons;
        private long _localCount;
        private bool _canceled;

        private Run(CoreContext context, ExtensionAxisMarkController? owner)
        {
            _context = context;
            _owner = owner;
            _initialCount = owner?.ProductionCompletedWorkpieces ?? 0;
            _log = new ProductionLogRunSession(context);
            _workpieces = new ProductionLogWorkpieceSession(context, _initialCount);
            if (owner is not null)
            {
                owner.ProductionRunFailure += ObserveFailure;
                owner.ProductionInputWaitChanged += OnInputWait;
            }
        }

        internal static Run? TryStart(ExtensionAxisMarkController? owner)
        {
            var context = CoreContext.Current;
            if (context is null || MarkPipelineTimingLog.IsHardwareDarkRun) return null;
            try
            {
                return new Run(context, owner);
            }
            catch (Exception error)
            {
                Diagnostic(error);
                return null;
            }
        }

        internal void ObserveFailure(Exception error)
        {
            // A cancellation is an interruption, not a machine error.
            if (error is OperationCanceledException)
            {
                ObserveCancellation();
                return;
            }
            try
            {
                _log.ObserveFailure(OperatorErrorText.FormatKnownExecutionFailure(error)
                    ?? OperatorErrorText.Format(error));
            }
            catch (Exception logError) { Diagnostic(logError); }
        }

        internal void ObserveCancellation()
        {
            lock (_gate) _canceled = true;
        }

        internal void Record(ProductionLogRecord record)
        {
            try { _context.TryRecordProductionLog(record); }
            catch (Exception logError) { Diagnostic(logError); }
        }

        internal void EnterActive()
        {
            lock (_gate)
                if (_activeReasons++ == 0) _active.Start();
        }

        internal void ExitActive()
        {
            lock (_gate)
                if (_activeReasons > 0 && --_activeReasons == 0) _active.Stop();
        }

        private void OnInputWait(bool waiting)
        {
            if (waiting) EnterActive();
            else ExitActive();
        }

        internal void CompleteWorkpiece(MarkOutputAttribution? output)
        {
            long copies;
            TimeSpan elapsed;
            lock (_gate)
            {
                // The controller's count is the rotary production count; an owner that is no
                // controller counts here.
                long total = _owner?.ConfirmProductionWorkpiece() ?? _initialCount + ++_localCount;
                copies = total - _initialCount;
                elapsed = _active.Elapsed;
            }
            ExitActive();
            try
            {
                _workpieces.CompleteCopies(copies, elapsed);
                if (output is null) return;
                var objects = _workpieces.ObserveExecution(copies - 1);
                objects.ObserveOutput(output);
                objects.ConfirmCopies(1);
            }
            catch (Exception logError) { Diagnostic(logError); }
        }

        internal void Complete()
        {
            if (_owner is not null)
            {
                _owner.ProductionRunFailure -= ObserveFailure;
                _owner.ProductionInputWaitChanged -= OnInputWait;
            }
            bool canceled;
            lock (_gate)
            {
                canceled = _canceled;
                _activeReasons = 0;
                _active.Stop();
            }
            try { _log.Complete(canceled); }
            catch (Exception logError) { Diagnostic(logError); }
        }
    }

    private sealed class ActiveScope(Run? run) : IDisposable
    {
        private Run? _run = run;

        public void Dispose() => Interlocked.Exchange(ref _run, null)?.ExitActive();
    }

    private sealed class SessionCleanup(IRotaryCc3dSession session, Run? run) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            try
            {
                await session.DisposeAsync();
            }
            catch (Exception error)
            {
                run?.ObserveFailure(error);
                throw;
            }
        }
    }

    private static void Diagnostic(Exception error) =>
        Trace.TraceError("Rotary production log: " + error);
}
