/*
 * Serializes a stop-then-restart sequence: one run at a time stops the preview, awaits its
 * completion, then starts marking only if nothing cancelled it in between.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TELVIBEX.Interaction.Panels.Relief;

// Owns the short stop-to-run interval without retaining the preview until it
// has fully drained. This also lets an unobserved completion failure be logged.
internal sealed class ReliefPreviewMarkHandoff
{
    private sealed class Request
    {
        internal int Cancelled;
    }

    private Request? _request;
    internal bool IsWaiting => Volatile.Read(ref _request) != null;

    internal void Cancel()
    {
        var request = Volatile.Read(ref _request);
        // Only flags the request that is in flight; with none waiting this does nothing.
        if (request != null) Interlocked.Exchange(ref request.Cancelled, 1);
    }

    internal async Task<bool> RunAsync(
        Task completion, Action stop, Func<bool> stillOwnsRequest,
        Func<Task<bool>> start, Action<Exception> reportFailure)
    {
        var request = new Request();
        // A second overlapping call cancels the first and returns false itself, so neither of them
        // starts.
        var previous = Interlocked.CompareExchange(ref _request, request, null);
        if (previous != null)
        {
            Cancel();
            return false;
        }

        Exception? failure = null;
        var cleanupCancelled = false;
        try
        {
            try { stop(); }
            catch (Exception ex) { failure = ex; }

            // Completion is awaited even when stop threw; a cancellation here counts as a
            // cancelled cleanup rather than a failure.
            try { await completion; }
            catch (OperationCanceledException) { cleanupCancelled = true; }
            catch (Exception ex)
            {
                failure = failure == null
                    ? ex
                    : new AggregateException("Preview stop and cleanup both failed.", failure, ex);
            }
        }
        finally
        {
            // The slot is cleared before start runs, so a Cancel during start has no effect and a
            // new handoff may begin.
            Interlocked.CompareExchange(ref _request, null, request);
        }

        if (failure != null)
        {
            reportFailure(failure);
            return false;
        }
        if (cleanupCancelled
            || Volatile.Read(ref request.Cancelled) != 0
            || !stillOwnsRequest())
            return false;

        return await start();
    }
}
