/*
 * Lets one caller at a time wait for a cleanup task before starting a marking preview, with a lock
 * guarding the single pending request. Cancel only flags that request; when cleanup ends,
 * WaitAsync clears it and runs start or reportFailure only if it was not cancelled and
 * stillOwnsRequest returns true.
 */
using System;
using System.Threading.Tasks;

namespace TELVIBEX.Window;

internal sealed class MarkingPreviewTransition
{
    private readonly object _gate = new();
    private Request? _request;

    internal bool IsWaiting
    {
        get
        {
            lock (_gate)
            {
                return _request != null;
            }
        }
    }

    internal bool Cancel()
    {
        lock (_gate)
        {
            if (_request == null)
            {
                return false;
            }

            // The request stays set, so IsWaiting remains true until WaitAsync finishes.
            _request.Cancelled = true;
            return true;
        }
    }

    internal async Task WaitAsync(
        Task cleanup,
        Func<bool> stillOwnsRequest,
        Action start,
        Action<Exception> reportFailure)
    {
        var request = new Request();
        lock (_gate)
        {
            if (_request != null)
            {
                // A call made while another waits returns at once without running start.
                return;
            }
            _request = request;
        }

        Exception? failure = null;
        try
        {
            await cleanup;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            failure = ex;
        }

        bool cancelled;
        lock (_gate)
        {
            // Clearing the request before the callbacks lets start or reportFailure begin a new
            // wait.
            if (!ReferenceEquals(_request, request))
            {
                return;
            }

            cancelled = request.Cancelled;
            _request = null;
        }

        if (cancelled || !stillOwnsRequest())
        {
            return;
        }

        if (failure != null)
        {
            reportFailure(failure);
            return;
        }

        start();
    }

    private sealed class Request
    {
        internal bool Cancelled;
    }
}
