using System.Windows.Threading;

namespace TELVIBEX.Presentation;

/// <summary>
/// Runs an action on the dispatcher of the thread that created it. Requests made before the
/// action runs, from any thread, coalesce into one run; Cancel withdraws a pending run.
/// </summary>
public sealed class CoalescedDispatcherAction
{
    private readonly Action _action;
    private readonly DispatcherPriority _priority;
    private readonly Dispatcher _dispatcher;
    private readonly object _lock = new();
    private DispatcherOperation _pending;

    public CoalescedDispatcherAction(Action action, DispatcherPriority priority)
    {
        _action = action ?? throw new ArgumentNullException(nameof(action));
        _priority = priority;
        _dispatcher = Dispatcher.CurrentDispatcher;
    }

    public void Request()
    {
        lock (_lock)
        {
            if (_pending != null)
                return;
            _pending = _dispatcher.BeginInvoke(_priority, new Action(Run));
        }
    }

    public void Cancel()
    {
        DispatcherOperation pending;
        lock (_lock)
        {
            pending = _pending;
            _pending = null;
        }
        pending?.Abort();
    }

    private void Run()
    {
        lock (_lock)
        {
            // Cancelled after the operation had already been dequeued.
            if (_pending == null)
                return;
            _pending = null;
        }
        _action();
    }
}
