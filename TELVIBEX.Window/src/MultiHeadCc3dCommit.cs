/*
 * Watches for board disconnections during a multi-head job. The guard links its own token source
 * to the caller's token. When a board whose device path is in the watched set disconnects, it
 * cancels that source and keeps the first such path. Dispose unsubscribes from the manager, then
 * disposes the source.
 */
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;

namespace TELVIBEX.Window;

/// <summary>
/// Cancels its token when one of the watched boards disconnects and remembers the first
/// disconnected device path.
/// </summary>
internal sealed class MultiHeadCc3dDisconnectGuard : IDisposable {
 readonly LaserBoardManager _manager;
 readonly HashSet<string> _paths;
 readonly CancellationTokenSource _stop;
 string? _disconnectedPath;
 internal CancellationToken Token => _stop.Token;
 internal string? DisconnectedPath => Volatile.Read(ref _disconnectedPath);
 internal MultiHeadCc3dDisconnectGuard(LaserBoardManager manager, IEnumerable<string> paths, CancellationToken token) {
  // Device paths match without regard to case.
  _manager = manager; _paths = new(paths, StringComparer.OrdinalIgnoreCase);
  _stop = CancellationTokenSource.CreateLinkedTokenSource(token);
  manager.BoardDisconnected += OnDisconnected;
 }
 void OnDisconnected(LaserBoardConnection board) {
  if (board is null || !_paths.Contains(board.DevicePath)) return;
  // Only the first disconnect is stored; later ones leave the path unchanged.
  Interlocked.CompareExchange(ref _disconnectedPath, board.DevicePath, null);
  // A Cancel on an already disposed source is ignored.
  try { _stop.Cancel(); } catch (ObjectDisposedException) { }
 }
 public void Dispose() { _manager.BoardDisconnected -= OnDisconnected; _stop.Dispose(); }
}

/// <summary>A provider-bound selective physical execution request.</summary>
internal sealed record MultiHeadCc3dRequest(string StableBoardId, CC3DExecutionRequest Request,
 Func<string?> ReadSafetyFailure);
