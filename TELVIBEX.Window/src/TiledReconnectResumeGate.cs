/*
 * Holds a tiled marking run at a reconnect point until the same device path has a usable board and
 * the operator continues. WaitAsync records the path, checkpoint and optional validator, then
 * returns a task that finishes when TryContinue completes the shared continuation, or when Cancel,
 * Reset or the token cancels it. When a validator is given, a background loop re-checks the board
 * every 500 ms and publishes the verified board, service, epoch and error under _gate. CanContinue
 * and StatusText read that state, and TryGetContinuedConnection later confirms that the board
 * accepted at continue time is still the one connected.
 */
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.SOLROVIA;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

/// <summary>Replace-only reconnect continuation that never advances an otherwise valid checkpoint.</summary>
internal sealed class TiledReconnectResumeGate
{
    /// <summary>
    /// Looks up the board currently connected at a device path, or null when none is.
    /// </summary>
    private readonly Func<string, LaserBoardConnection?> _findConnectedBoard;
    private readonly Func<LaserBoardConnection, (long Epoch, bool Connected)> _connectionEpoch;
    private readonly object _gate = new();
    /// <summary>
    /// Pending continuation shared by every waiter. It is null when idle, and a completed task here
    /// counts as not waiting for CanContinue.
    /// </summary>
    private TaskCompletionSource<bool>? _continue;
    private Func<LaserBoardConnection, CancellationToken, Task>? _validate;
    private string? _devicePath;
    private TiledMarkingRunCheckpoint? _checkpoint;
    /// <summary>
    /// Last result published by the polling loop. CanContinue requires the live board to match
    /// these three values exactly.
    /// </summary>
    private LaserBoardConnection? _verifiedBoard;
    private ILaserHardwareService? _verifiedService;
    private long _verifiedGeneration;
    /// <summary>
    /// Snapshot of the verified values taken by TryContinue, checked again by
    /// TryGetContinuedConnection.
    /// </summary>
    private LaserBoardConnection? _continuedBoard;
    private ILaserHardwareService? _continuedService;
    private long _continuedGeneration;
    private bool _needsValidation;
    private string? _validationError;
    private bool _uniqueIdentityVerified;

    internal TiledReconnectResumeGate(
        Func<string, LaserBoardConnection?> findConnectedBoard,
        Func<LaserBoardConnection, (long Epoch, bool Connected)>? connectionEpoch = null)
    {
        _findConnectedBoard = findConnectedBoard ?? throw new ArgumentNullException(nameof(findConnectedBoard));
        // Only the SOLROVIA service supplies a real epoch. Other services report 0, so for them
        // only the board and service references can reveal a reconnect.
        _connectionEpoch = connectionEpoch ?? (board => board.Service is SOLROVIALaserHardwareService solrovia
            ? solrovia.CaptureConnectionEpoch()
            : (0, board.IsConnected));
    }

    internal bool IsWaiting
    {
        get
        {
            lock (_gate)
                return _continue != null;
        }
    }

    internal bool MatchesDevice(string? devicePath)
    {
        lock (_gate)
            return _continue != null
                && string.Equals(_devicePath, devicePath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The path is read only while the continuation is still pending. Without a validator, any
    /// board found at the path is enough. With one, the board must be the same object and service
    /// that the last poll verified, still connected and at the same epoch. A reconnect that yields
    /// a new connection object, or bumps the epoch from 4 to 5, makes this false until the next
    /// poll verifies it again.
    /// </summary>
    internal bool CanContinue
    {
        get
        {
            string? path;
            LaserBoardConnection? verifiedBoard;
            bool needsValidation;
            ILaserHardwareService? verifiedService;
            long verifiedGeneration;
            // The fields are copied under the lock, and _findConnectedBoard and _connectionEpoch
            // run outside it.
            lock (_gate)
            {
                path = _continue?.Task.IsCompleted == false ? _devicePath : null;
                verifiedBoard = _verifiedBoard;
                needsValidation = _needsValidation;
                verifiedService = _verifiedService;
                verifiedGeneration = _verifiedGeneration;
            }
            LaserBoardConnection? current = path == null ? null : _findConnectedBoard(path);
            if (current is null) return false;
            if (!needsValidation) return true;
            (long generation, bool connected) = _connectionEpoch(current);
            return connected
                && generation == verifiedGeneration
                && ReferenceEquals(current, verifiedBoard)
                && ReferenceEquals(current.Service, verifiedService);
        }
    }

    internal string StatusText
    {
        get
        {
            TiledMarkingRunCheckpoint? checkpoint;
            string? path;
            string? error;
            bool uniqueIdentityVerified;
            lock (_gate)
            {
                checkpoint = _checkpoint;
                path = _devicePath;
                error = _validationError;
                uniqueIdentityVerified = _uniqueIdentityVerified;
            }
            // Messages are chosen in order: waiting for a board, then checking or blocked with the
            // validator's error, then ready. Ready becomes ambiguous when the checkpoint says the
            // current tile may already have marked.
            if (path is null || _findConnectedBoard(path) is null)
                return TilingText.T("ReconnectWaiting");
            if (!CanContinue)
            {
                return error == null
                    ? TilingText.T("ReconnectChecking")
                    : TilingText.F("ReconnectBlocked", error);
            }
            if (checkpoint?.CurrentTileMayHaveMarked != true)
                return TilingText.T(uniqueIdentityVerified ? "ReconnectReady" : "ReconnectReadyPathOnly");
            return TilingText.F(
                uniqueIdentityVerified
                    ? "ReconnectAmbiguous"
                    : "ReconnectAmbiguousPathOnly",
                checkpoint.CurrentTileIndex.GetValueOrDefault() + 1);
        }
    }

    internal Task WaitAsync(
        string devicePath,
        TiledMarkingRunCheckpoint checkpoint,
        CancellationToken token,
        Func<LaserBoardConnection, CancellationToken, Task>? validate = null,
        bool uniqueIdentityVerified = false)
    {
        if (string.IsNullOrWhiteSpace(devicePath))
            throw new ArgumentException(nameof(devicePath));
        TaskCompletionSource<bool> continuation;
        // Each call replaces the previous parameters. A still-pending continuation is reused, so
        // earlier waiters keep awaiting the same task, and a fresh one is created only when none
        // exists or the last one has completed.
        lock (_gate)
        {
            _devicePath = devicePath;
            _checkpoint = checkpoint ?? throw new ArgumentNullException(nameof(checkpoint));
            // Clearing the verified board makes CanContinue false for validated waits until a poll
            // succeeds.
            _verifiedBoard = null;
            _needsValidation = validate != null;
            _validationError = null;
            _verifiedService = null;
            _continuedBoard = null;
            _continuedService = null;
            _uniqueIdentityVerified = uniqueIdentityVerified;
            _validate = validate;
            if (_continue == null || _continue.Task.IsCompleted)
                _continue = new(TaskCreationOptions.RunContinuationsAsynchronously);
            continuation = _continue;
        }
        return WaitCoreAsync(continuation, devicePath, validate, token);
    }

    internal bool TryContinue()
    {
        // CanContinue takes _gate again, which is allowed because Monitor locks are reentrant. The
        // verified values are copied before the result is set, so the resumed run sees them.
        lock (_gate)
        {
            if (!CanContinue) return false;
            _continuedBoard = _verifiedBoard;
            _continuedService = _verifiedService;
            _continuedGeneration = _verifiedGeneration;
            return _continue?.TrySetResult(true) ?? false;
        }
    }

    internal bool TryGetContinuedConnection(out LaserBoardConnection? board, out long generation)
    {
        lock (_gate)
        {
            board = _continuedBoard;
            generation = _continuedGeneration;
            // The out values are filled even when this returns false. True needs a successfully
            // completed continuation, the same board object still found at the path, the same
            // service, and an unchanged, connected epoch.
            if (_continue?.Task.IsCompletedSuccessfully != true || board == null
                || !ReferenceEquals(board, _findConnectedBoard(_devicePath!))
                || !ReferenceEquals(board.Service, _continuedService))
                return false;
            (long currentGeneration, bool connected) = _connectionEpoch(board);
            return connected && currentGeneration == generation;
        }
    }

    internal void Cancel()
    {
        // The cancel runs outside the lock. The other fields stay set, but the completed task
        // makes the next WaitAsync create a new continuation.
        TaskCompletionSource<bool>? continuation;
        lock (_gate)
            continuation = _continue;
        continuation?.TrySetCanceled();
    }

    internal void Reset()
    {
        lock (_gate)
        {
            _continue?.TrySetCanceled();
            _continue = null;
            _devicePath = null;
            _checkpoint = null;
            _verifiedBoard = null;
            _validationError = null;
            _verifiedService = null;
            _continuedBoard = null;
            _continuedService = null;
        }
    }

    private async Task WaitCoreAsync(
        TaskCompletionSource<bool> continuation,
        string path,
        Func<LaserBoardConnection, CancellationToken, Task>? validate,
        CancellationToken token)
    {
        // Without a validator, no polling runs, and CanContinue only needs a board at the path.
        if (validate is null)
        {
            await continuation.Task.WaitAsync(token).ConfigureAwait(false);
            return;
        }
        using CancellationTokenSource polling = CancellationTokenSource.CreateLinkedTokenSource(token);
        Task verification = VerifyPolledlyAsync();
        try
        {
            await continuation.Task.WaitAsync(token).ConfigureAwait(false);
        }
        finally
        {
            polling.Cancel();
            try { await verification.ConfigureAwait(false); } catch (OperationCanceledException) { }
        }

        async Task VerifyPolledlyAsync()
        {
            while (!polling.IsCancellationRequested)
            {
                LaserBoardConnection? board;
                string? error;
                (long Epoch, bool Connected) observed = default;
                try
                {
                    board = _findConnectedBoard(path);
                    if (board is not null)
                    {
                        observed = _connectionEpoch(board);
                        if (!observed.Connected) board = null;
                    }
                    if (board is not null)
                    {
                        // The epoch is captured before validation and read again after it. A
                        // disconnect, an epoch change during validation (for example 4 before and
                        // 5 after), or a different board now at the path discards the result.
                        await validate(board, polling.Token).ConfigureAwait(false);
                        (long epoch, bool connected) = _connectionEpoch(board);
                        if (!connected || observed.Epoch != epoch || !ReferenceEquals(board, _findConnectedBoard(path)))
                            board = null;
                        else
                            observed = (epoch, connected);
                    }
                    error = null;
                }
                catch (OperationCanceledException) when (polling.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    board = null;
                    error = TiledMarkingErrorText.ForTiling(ex);
                }
                lock (_gate)
                {
                    // A loop from an earlier WaitAsync stops once the continuation, validator or
                    // path has been replaced, so it cannot overwrite newer verification.
                    if (!ReferenceEquals(_continue, continuation)
                        || !ReferenceEquals(_validate, validate)
                        || !string.Equals(_devicePath, path, StringComparison.OrdinalIgnoreCase)) break;
                    _verifiedBoard = board;
                    _validationError = error;
                    _verifiedService = board?.Service;
                    _verifiedGeneration = observed.Epoch;
                }
                await Task.Delay(500, polling.Token).ConfigureAwait(false);
                board = null;
                error = null;
            }
        }
    }
}
