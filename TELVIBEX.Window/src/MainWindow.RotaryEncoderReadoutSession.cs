/*
 * Reads one rotary encoder input through the board's current SOLROVIA service and caches one inner
 * CC3D readout for each board, service and connection generation. Each ReadAsync rejects disabled,
 * disposed and owner-gone cases and lets only one read run at a time. It captures the connection
 * epoch and the opened device path before the inner read and checks them again afterwards,
 * returning Detached when anything changed. ClearInner drops the cached readout, and Dispose
 * cancels any in-flight read through the stop token before clearing.
 */
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Interaction.Panels.ExtensionAxis;
using TELVIBEX.Laser.Protocol.SOLROVIA;

namespace TELVIBEX.Window;

public partial class MainWindow
{
    /// <summary>A window-owned encoder readout bound to exactly one opened protocol service.</summary>
    private sealed class RotaryEncoderReadoutSession : IRotaryEncoderReadoutSession
    {
        /// <summary>
        /// The encoder input this session reads; None makes every read return Disabled without
        /// touching hardware.
        /// </summary>
        private readonly RotaryEncoderInput _input;
        private readonly Func<TELVIBEX.Laser.Protocol.LaserBoardConnection?> _currentBoard;
        private readonly Func<bool> _ownerAlive;
        /// <summary>
        /// Cancelled by Dispose and linked into each read's token, so a read that is awaiting the
        /// inner readout is cut short.
        /// </summary>
        private readonly CancellationTokenSource _stop = new();
        /// <summary>
        /// Guards _board, _service, _generation and _inner, which ReadAsync and ClearInner always
        /// replace together.
        /// </summary>
        private readonly object _gate = new();
        private TELVIBEX.Laser.Protocol.LaserBoardConnection? _board;
        private TELVIBEX.Laser.Protocol.SOLROVIA.SOLROVIALaserHardwareService? _service;
        /// <summary>
        /// Connection generation the cached _inner was created under; a different generation on the
        /// next read forces a new inner readout.
        /// </summary>
        private long _generation;
        private CC3DEncoderReadout? _inner;
        /// <summary>
        /// Set to 1 while a read runs; because Interlocked.Exchange sets it, a second concurrent
        /// caller gets Busy instead of waiting.
        /// </summary>
        private int _reading;
        /// <summary>
        /// Becomes 1 once in Dispose; ReadAsync reads it both before taking the lock and again
        /// inside it.
        /// </summary>
        private int _disposed;

        internal RotaryEncoderReadoutSession(
            RotaryEncoderInput input,
            Func<TELVIBEX.Laser.Protocol.LaserBoardConnection?> currentBoard,
            Func<bool> ownerAlive)
        {
            // Rejects values outside the enum, such as an integer cast to RotaryEncoderInput.
            if (!Enum.IsDefined(input))
                throw new ArgumentOutOfRangeException(nameof(input));
            _input = input;
            _currentBoard = currentBoard;
            _ownerAlive = ownerAlive;
        }

        private RotaryEncoderReadout Empty(RotaryEncoderReadState state) =>
            new(_input, state, null, null);

        /// <summary>
        /// True only when the opened path is non-blank and both the board's normalized device path
        /// and the service's current opened path equal it, ignoring case. Reading the service path
        /// again detects a service that has since opened a different device.
        /// </summary>
        private static bool PathMatches(
            TELVIBEX.Laser.Protocol.LaserBoardConnection board,
            TELVIBEX.Laser.Protocol.SOLROVIA.SOLROVIALaserHardwareService service,
            string? openedPath) =>
            !string.IsNullOrWhiteSpace(openedPath) &&
            string.Equals(
                SOLROVIADeviceEnumerator.NormalizeDevicePath(board.DevicePath),
                openedPath,
                StringComparison.OrdinalIgnoreCase) &&
            string.Equals(service.OpenedDevicePath, openedPath, StringComparison.OrdinalIgnoreCase);

        public async Task<RotaryEncoderReadout> ReadAsync(CancellationToken ct)
        {
            if (_input == RotaryEncoderInput.None)
                return Empty(RotaryEncoderReadState.Disabled);
            if (Volatile.Read(ref _disposed) != 0 || !_ownerAlive())
                return Empty(RotaryEncoderReadState.Detached);
            // Exchange returns the previous flag, so only the caller that changed it from 0 to 1
            // proceeds.
            if (Interlocked.Exchange(ref _reading, 1) != 0)
                return Empty(RotaryEncoderReadState.Busy);
            try
            {
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _stop.Token);
                linked.Token.ThrowIfCancellationRequested();
                var current = _currentBoard();
                if (current?.Service is not SOLROVIALaserHardwareService service || !current.IsConnected)
                {
                    ClearInner();
                    return Empty(RotaryEncoderReadState.Detached);
                }
                var openedPath = service.OpenedDevicePath;
                // This epoch is compared with the one captured after the read; a different
                // generation means the connection was reopened mid-read.
                var epoch = service.CaptureConnectionEpoch();
                if (!epoch.Valid || !PathMatches(current, service, openedPath))
                {
                    ClearInner();
                    return Empty(RotaryEncoderReadState.Detached);
                }

                CC3DEncoderReadout inner;
                lock (_gate)
                {
                    if (_disposed != 0)
                        return Empty(RotaryEncoderReadState.Detached);
                    // Builds a new inner readout when the board, the service object or the
                    // generation differs from the cached one, disposing the old readout first.
                    if (!ReferenceEquals(_board, current) ||
                        !ReferenceEquals(_service, service) ||
                        _generation != epoch.Generation)
                    {
                        _inner?.Dispose();
                        _board = current;
                        _service = service;
                        _generation = epoch.Generation;
                        _inner = service.CreateEncoderReadout(_input);
                    }
                    // The readout is copied to a local under the lock so the await below does not
                    // hold _gate.
                    inner = _inner;
                }

                var readout = await inner.ReadAsync(linked.Token).ConfigureAwait(false);
                linked.Token.ThrowIfCancellationRequested();
                var after = service.CaptureConnectionEpoch();
                // A closed owner or a replaced board makes the result meaningless, so the cache is
                // dropped and Detached is returned.
                if (!_ownerAlive() ||
                    !ReferenceEquals(_currentBoard(), current))
                {
                    ClearInner();
                    return Empty(RotaryEncoderReadState.Detached);
                }
                if (!current.IsConnected ||
                    !after.Valid ||
                    after.Generation != epoch.Generation ||
                    !PathMatches(current, service, openedPath))
                {
                    ClearInner();
                    // An EncoderError from the inner read that coincides with the connection
                    // becoming invalid is passed through as it is; any other change returns
                    // Detached.
                    return !after.Valid && readout.State == RotaryEncoderReadState.EncoderError
                        ? readout
                        : Empty(RotaryEncoderReadState.Detached);
                }
                return readout;
            }
            finally
            {
                // Runs on every exit, including the early return inside the lock and any
                // cancellation, so the next read is never left reporting Busy.
                Volatile.Write(ref _reading, 0);
            }
        }

        private void ClearInner()
        {
            lock (_gate)
            {
                _inner?.Dispose();
                _inner = null;
                _board = null;
                _service = null;
            }
        }

        public void Dispose()
        {
            // Only the first call cancels and clears; later calls return at once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;
            _stop.Cancel();
            ClearInner();
        }
    }
}
