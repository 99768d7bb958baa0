using System;
using System.Diagnostics;
using System.Threading;
using SurfaceMemoryTrace = TELVIBEX.Core.Auxiliary.SurfaceMemoryTrace;

namespace TELVIBEX.Core.Auxiliary;

/// <summary>
/// Tracks the temporary memory headroom of a coat operation against the private
/// memory sampled when the workspace begins. Nested scopes share the outer session.
/// </summary>
public static class SurfaceCoatWorkspace
{
    /// <summary>
    /// 16 MiB, the headroom requested by each progress check.
    /// </summary>
    private const long BatchBytes = 16L << 20;
    /// <summary>
    /// AsyncLocal makes the session follow async continuations of the flow that began it, and keeps
    /// it apart from concurrent flows.
    /// </summary>
    private static readonly AsyncLocal<Session?> Current = new();
    private static readonly IDisposable Noop = new EmptyScope();

    public static IDisposable Begin()
        => Begin(SurfaceMeshMemoryBudget.CaptureCoatWorkspace);

    internal static IDisposable Begin(Func<SurfaceMeshMemoryBudget.Snapshot> capture)
    {
        // A nested Begin gets a no-op scope, so only the outer Dispose ends the session.
        if (Current.Value is not null) return Noop;
        var session = new Session(capture);
        Current.Value = session;
        SurfaceMemoryTrace.Step("coat.workspace.begin");
        return session;
    }

    internal static void EnsureAllocation(long bytes)
        => (Current.Value ?? throw new InvalidOperationException("Coat workspace is not active."))
            .Check(bytes, force: true);

    /// <summary>
    /// Returns false when no session is active. EnsureTemporary then does nothing, while
    /// EnsureAllocation throws.
    /// </summary>
    internal static bool CanAllocateTemporary(long bytes)
        => Current.Value?.Check(bytes, force: true, optional: true) ?? false;

    internal static void EnsureTemporary(long bytes)
        => Current.Value?.Check(bytes, force: true);

    /// <summary>
    /// Honours cancellation, then asks for a batch of headroom. Without retainNativeCaches a
    /// refused batch first lets the collector run the finalizers that free native memory of
    /// dropped wrappers, and only a second, forced sample that is still refused throws. With
    /// deadlineFriendly a refusal never throws: the check only samples, so a caller that has
    /// finished its work keeps it and is stopped only by cancellation.
    /// </summary>
    internal static void CheckProgress(bool force = false, bool retainNativeCaches = true,
        bool deadlineFriendly = false)
    {
        CoreContext.DetachedGeometryCancellation.ThrowIfCancellationRequested();
        Session? session = Current.Value;
        if (session is null) return;
        if (deadlineFriendly)
        {
            session.Check(BatchBytes, force, optional: true);
            return;
        }
        if (!retainNativeCaches && !session.Check(BatchBytes, force, optional: true))
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            force = true;
        }
        session.Check(BatchBytes, force);
    }

    private sealed class EmptyScope : IDisposable { public void Dispose() { } }

    private sealed class Session(Func<SurfaceMeshMemoryBudget.Snapshot> capture)
        : IDisposable
    {
        private readonly Func<SurfaceMeshMemoryBudget.Snapshot> _capture
            = capture ?? throw new ArgumentNullException(nameof(capture));
        /// <summary>
        /// The baseline is sampled once, at construction. The traced peak is measured against it.
        /// </summary>
        private readonly long _initialPrivate = capture().PrivateBytes;
        private long _peakExtra;
        private bool _closed;
        private readonly object _sync = new();
        private readonly Stopwatch _watch = Stopwatch.StartNew();
        /// <summary>
        /// Starting at -50 makes the first unforced check sample at elapsed 0, because 0 - (-50) is
        /// not below 50.
        /// </summary>
        private long _lastProgressSample = -50;

        internal bool Check(long additionalBytes, bool force, bool optional = false)
        {
            ArgumentOutOfRangeException.ThrowIfNegative(additionalBytes);
            lock (_sync)
            {
                if (_closed) throw new ObjectDisposedException(nameof(SurfaceCoatWorkspace));
                // Unforced progress checks reuse the last sample taken within 50 ms.
                var elapsed = _watch.ElapsedMilliseconds;
                if (!force && elapsed - _lastProgressSample < 50) return true;
                SurfaceMeshMemoryBudget.Snapshot sample;
                try { sample = _capture(); }
                catch (SurfaceMappingException) when (optional) { return false; }
                _peakExtra = Math.Max(_peakExtra, sample.PrivateBytes - _initialPrivate);
                var decision = SurfaceMeshMemoryBudget.EvaluateCoatWorkspace(additionalBytes, sample);
                // Only non-optional checks pass the decision to Ensure. Optional ones just return
                // it.
                if (!optional) SurfaceMeshMemoryBudget.Ensure(decision, "CoatWorkspace");
                // Only allowed checks of at least a batch restart the 50 ms window, so small
                // checks never delay the next progress sample.
                if (decision.Allowed && additionalBytes >= BatchBytes)
                    _lastProgressSample = elapsed;
                return decision.Allowed;
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                if (_closed) return;
                _closed = true;
                SurfaceMemoryTrace.Step("coat.workspace.end",
                    $"sampledPeakAdditionalPrivateBytes={_peakExtra}");
                // The slot is cleared only while it still holds this session.
                if (ReferenceEquals(Current.Value, this)) Current.Value = null;
            }
        }
    }
}
