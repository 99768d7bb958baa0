/*
 * Holds a tiled output run at a boundary while a requested pause is active, and re-checks the
 * position every half second until the user may continue. A UI thread calls Begin, RequestPause,
 * TryContinue, Cancel and End and reads the status properties. The worker calls
 * WaitAtBoundaryAsync at each boundary. All shared state sits behind one lock. The current
 * TaskCompletionSource is the handshake between the two threads, and its identity decides which
 * waiter still owns the pause.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core.Tiling;

namespace TELVIBEX.Window;

/// <summary>
/// Coordinates one confirmed safe pause checkpoint with a live validation loop. Every negative live
/// check is reported as an explicit blocked state without exiting the safe wait. Only a later
/// validated continuation releases the same worker.
/// </summary>
internal sealed class TiledMarkingPauseGate
{
    private readonly object _gate = new();
    /// <summary>
    /// A non-null value means a pause is requested. Setting it to true releases the waiter, and
    /// cancelling it makes the waiter's await throw.
    /// </summary>
    private TaskCompletionSource<bool>? _continue;
    private TiledMarkingRunCheckpoint? _checkpoint;
    /// <summary>
    /// This is stored only while paused so that CanContinue can poll the connection. Every exit
    /// path clears it.
    /// </summary>
    private Func<bool>? _connectionCurrent;
    private bool _active;
    private bool _cancelled;
    private bool _paused;
    /// <summary>
    /// This is true only after a validation pass with no failure while the current continuation is
    /// still pending.
    /// </summary>
    private bool _verified;
    private string? _validationError;

    internal bool IsActive { get { lock (_gate) return _active && !_cancelled; } }
    internal bool IsPauseRequested { get { lock (_gate) return _active && !_cancelled && _continue is not null; } }
    internal bool IsPaused { get { lock (_gate) return _active && !_cancelled && _paused; } }
    internal bool CanPause { get { lock (_gate) return _active && !_cancelled && _continue is null; } }
    /// <summary>
    /// All of these conditions must hold, and the connection callback is invoked on each read while
    /// the lock is held.
    /// </summary>
    internal bool CanContinue { get { lock (_gate) return _active && !_cancelled && _paused && _verified && _continue?.Task.IsCompleted == false && _connectionCurrent?.Invoke() == true; } }
    internal string StatusText
    {
        get
        {
            lock (_gate)
            {
                // The checks run in order: no request gives empty text, a request the worker has
                // not reached is pending, and a paused run shows either the blocking error, the
                // completed count once continuable, or a checking state.
                if (!_active || _cancelled || _continue is null) return string.Empty;
                if (!_paused) return TELVIBEX.Resources.Localization.TilingText.T("PausePending");
                if (_validationError is not null) return TELVIBEX.Resources.Localization.TilingText.F("PauseBlocked", _validationError);
                return CanContinue
                    ? TELVIBEX.Resources.Localization.TilingText.F("PauseWaiting", _checkpoint?.CompletedCount ?? 0)
                    : TELVIBEX.Resources.Localization.TilingText.T("PauseChecking");
            }
        }
    }

    internal void Begin()
    {
        lock (_gate)
        {
            // Cancelling any leftover request first means a waiter from an earlier run cannot stay
            // parked.
            ClearWait();
            _active = true;
            _cancelled = false;
        }
    }

    internal void End()
    {
        lock (_gate)
        {
            _active = false;
            ClearWait();
        }
    }

    internal bool RequestPause()
    {
        lock (_gate)
        {
            if (!_active || _cancelled || _continue is not null) return false;
            // RunContinuationsAsynchronously keeps the worker's continuation off the thread that
            // calls TrySetResult, because that thread holds _gate.
            _continue = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            return true;
        }
    }

    internal bool TryContinue()
    {
        lock (_gate)
        {
            if (!CanContinue) return false;
            // Clearing this before the release means a repeated call fails until the worker has
            // validated again.
            _verified = false;
            return _continue!.TrySetResult(true);
        }
    }

    internal void Cancel()
    {
        lock (_gate) { _cancelled = true; _verified = false; _continue?.TrySetCanceled(); }
    }

    internal async Task WaitAtBoundaryAsync(
        TiledMarkingRunCheckpoint checkpoint,
        Func<CancellationToken, Task> validatePosition,
        Func<bool> connectionCurrent,
        CancellationToken cancellationToken,
        PausableElapsedClock? activeClock = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        TaskCompletionSource<bool> continuation;
        lock (_gate)
        {
            if (_cancelled) throw new OperationCanceledException(cancellationToken);
            // This is the normal path at each boundary: with no request pending, the worker
            // proceeds at once.
            if (!_active || _continue is null) return;
            continuation = _continue;
            _checkpoint = checkpoint ?? throw new ArgumentNullException(nameof(checkpoint));
            _connectionCurrent = connectionCurrent ?? throw new ArgumentNullException(nameof(connectionCurrent));
            _paused = true; _verified = false; _validationError = null;
        }
        ArgumentNullException.ThrowIfNull(validatePosition);

        // The timing scope is disposed on every exit, whether the wait returns or throws.
        using var timing = new TiledTimingPause(activeClock);
        try
        {
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var failure = await ValidateAsync().ConfigureAwait(false);
                lock (_gate)
                {
                    ThrowIfCurrent();
                    _validationError = failure;
                    _verified = failure is null && !continuation.Task.IsCompleted;
                }
                // The loop wakes on continuation or after 500 ms, so validation repeats while the
                // user decides.
                await Task.WhenAny(continuation.Task, Task.Delay(500, cancellationToken)).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                if (!continuation.Task.IsCompleted) continue;

                // The engine has already resumed after a successful wait. Validation still fails
                // closed so the next boundary cannot auto-continue.
                await continuation.Task.ConfigureAwait(false);
                // The position is checked again after the release. A failure here keeps the worker
                // waiting instead of resuming.
                failure = await ValidateAsync().ConfigureAwait(false);
                lock (_gate)
                {
                    ThrowIfCurrent();
                    if (failure is null)
                    {
                        _continue = null; _paused = _verified = false;
                        _connectionCurrent = null; _checkpoint = null; _validationError = null;
                        return;
                    }
                    // Keep this worker waiting without advancing output. A later successful
                    // check may make this same boundary resumable.
                    _continue = continuation = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    _verified = false; _validationError = failure;
                }
            }
        }
        finally
        {
            lock (_gate)
            {
                // Only a waiter that still owns the current request resets the pause flags. A
                // request that was cleared or replaced is left alone.
                if (ReferenceEquals(_continue, continuation))
                {
                    _paused = _verified = false;
                    _connectionCurrent = null;
                }
            }
        }

        async Task<string?> ValidateAsync()
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A lost connection throws and ends the wait instead of being reported as a blocked
            // state.
            if (!connectionCurrent()) throw new IOException("CC3D disconnected while tiled output was paused.");
            try
            {
                await validatePosition(cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                if (!connectionCurrent()) throw new IOException("CC3D disconnected while tiled output was paused.");
                return null;
            }
            catch (Exception error) when (error is not OperationCanceledException && !TiledMarkingErrorText.CanWaitForReconnect(error))
            {
                // Exceptions classified as reconnect-waitable, and cancellations, are not caught
                // here and propagate to the caller. Other errors become the blocked message unless
                // the connection has dropped.
                if (!connectionCurrent()) throw new IOException("CC3D disconnected while tiled output was paused.", error);
                return TiledMarkingErrorText.ForTiling(error);
            }
        }

        void ThrowIfCurrent()
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The waiter aborts if the gate was cancelled or ended, or if Begin or End replaced
            // its request.
            if (_cancelled || !_active || !ReferenceEquals(_continue, continuation)) throw new OperationCanceledException(cancellationToken);
        }
    }

    private void ClearWait()
    {
        // Cancelling the old source wakes any waiter on it, and then every field is reset.
        _continue?.TrySetCanceled();
        _continue = null; _checkpoint = null; _connectionCurrent = null; _paused = _verified = false; _validationError = null;
    }
}
