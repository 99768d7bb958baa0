/*
 * Holds at most one asynchronous computation at a time, tagged by a string key, with all state
 * guarded by one lock. Start returns the existing task for a repeated key; otherwise it cancels
 * the current work and begins new work. TakeCompleted returns the result only for a matching key
 * that has finished successfully. It always clears the stored task, cancelling any work still
 * running.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TELVIBEX.Window;

internal sealed class SingleUsePreparation<T> where T : class
{
    private readonly object _sync = new();
    private string _key;
    private Task<T> _task;
    private CancellationTokenSource _cancellation;

    internal Task<T> Start(string key, Func<CancellationToken, Task<T>> compile)
    {
        lock (_sync)
        {
            if (_key == key && _task is not null)
                return _task;
            ClearLocked();
            _key = key;
            _cancellation = new CancellationTokenSource();
            try
            {
                // If compile throws synchronously, the state is cleared before rethrowing so no
                // key is left without a task.
                _task = compile(_cancellation.Token);
            }
            catch
            {
                ClearLocked();
                throw;
            }

            // Reads the exception of a faulted task so it is observed; the continuation runs only
            // on fault.
            _task.ContinueWith(t => _ = t.Exception,
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously
                | TaskContinuationOptions.NotOnCanceled
                | TaskContinuationOptions.NotOnRanToCompletion,
                TaskScheduler.Default);
            return _task;
        }
    }

    internal bool IsReady
    {
        get
        {
            lock (_sync)
                return _task?.Status == TaskStatus.RanToCompletion;
        }
    }
    internal T TakeCompleted(string key)
    {
        lock (_sync)
        {
            var result = _key == key && _task?.Status == TaskStatus.RanToCompletion ? _task.Result : null;
            ClearLocked();
            return result;
        }
    }
    internal void Clear()
    {
        lock (_sync)
            ClearLocked();
    }

    private void ClearLocked()
    {
        var cancellation = _cancellation; var task = _task;
        _key = null; _task = null; _cancellation = null;
        if (cancellation is null) return;
        cancellation.Cancel();
        // The token source is disposed at once if the work has finished. Otherwise it is disposed
        // only after the task completes, so running work never holds a token from a disposed
        // source.
        if (task is null || task.IsCompleted) { cancellation.Dispose(); return; }
        task.ContinueWith(_ => cancellation.Dispose(), CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }
}
