using System;
using System.Threading;

namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>
/// The focus-box preview's current pass. A cancel request ends the pass that runs now; a later
/// pass starts with its own source.
/// </summary>
internal static class ReliefFocusBoxPreview
{
    private static CancellationTokenSource? _currentPass;

    internal static void RequestCancelCurrentPass()
    {
        // The pass may already have disposed its source.
        try { Volatile.Read(ref _currentPass)?.Cancel(); } catch (ObjectDisposedException) { }
    }
}
