/*
 * Coordinates a queued multi-file marking start under one lock. TryQueue issues a generation
 * ticket, and each cancel or reset raises the generation. TryTake succeeds only for the current
 * ticket while the start is still pending.
 */
using System.Windows;
using System.Windows.Input;

namespace TELVIBEX.Window;

/// <summary>
/// Tracks whether a queued multi-file marking start is still pending or has been cancelled.
/// </summary>
internal sealed class MultiFileMarkTransition {
 private readonly object _gate = new();
 private long _generation;
 private bool _pending;
 private bool _cancelled;

 internal bool IsPending { get { lock (_gate) return _pending; } }
 internal bool IsCancelled { get { lock (_gate) return _cancelled; } }

 /// <summary>
 /// On failure the ticket holds the current generation. After a cancel, queuing stays refused until
 /// ResetForExplicitStart clears the flag.
 /// </summary>
 internal bool TryQueue(out long ticket) {
  lock (_gate) {
   ticket = _generation;
   if (_pending || _cancelled)
    return false;
   ticket = ++_generation;
   _pending = true;
   return true;
  }
 }

 internal bool TryCancelPending(Key key) {
  // Only Escape, F1 and F2 cancel; any other key returns false without taking the lock.
  if (key is not (Key.Escape or Key.F1 or Key.F2)) return false;
  object gate = _gate;
  bool taken = false;
  try {
   Monitor.Enter(gate, ref taken);
   if (!_pending) return false;
   _pending = false;
   _cancelled = true;
   _generation++;
   return true;
  } finally {
   if (taken) Monitor.Exit(gate);
  }
 }


 internal void Cancel() {
  lock (_gate) {
   _pending = false;
   _cancelled = true;
   _generation++;
  }
 }
 /// <summary>
 /// Example: a queue gives ticket 3, and Cancel then raises the generation to 4, so TryTake(3)
 /// fails. A successful take clears pending, so the same ticket cannot be taken twice.
 /// </summary>
 internal bool TryTake(long ticket) {
  lock (_gate)
   if (!_pending || _cancelled || ticket != _generation) return false;
  else { _pending = false; return true; }
 }
 internal void ResetForExplicitStart() { lock (_gate) { _pending = false; _cancelled = false; ++_generation; } }
}
