using System.Collections.Concurrent;

namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>
/// Match-only knowledge of this exact endpoint's coherent one-fifth cache entry. Never
/// fabricate it from a project path; a newly paired or reset board is unconfirmed.
/// </summary>
internal static class CC3DAppliedCorrection
{
    private sealed class State
    {
        internal long Generation;
        internal string? Source;
        internal uint Crc;
        internal uint Firmware;
        internal readonly SemaphoreSlim Channel = new(1, 1);
    }
    /// <summary>
    /// This is process-wide and case-insensitive. Trailing NUL characters are trimmed, so paths
    /// differing only by them share one state.
    /// </summary>
    private static readonly ConcurrentDictionary<string, State> States =
        new(StringComparer.OrdinalIgnoreCase);
    private static State For(string path) => States.GetOrAdd(path.TrimEnd('\0'), _ => new State());

    /// <summary>Advances the disposal boundary for this endpoint, even across instances.</summary>
    internal static long Invalidate(string path)
    {
        // A blank path gets no state and returns -1.
        if (string.IsNullOrWhiteSpace(path))
            return -1;
        var state = For(path);
        lock (state)
        {
            state.Source = null;
            // Clearing Source makes Matches fail until a Confirm carrying this new generation.
            return ++state.Generation;
        }
    }

    /// <summary>Pure identity predicate. Source, CRC and firmware must all still describe this endpoint.</summary>
    internal static bool Matches(string path, Mm3dGridDownloadPlan? plan, uint? firmware = null)
    {
        // Only a plan with IncludeZ and Profile 65535 can match. Firmware is compared only when
        // supplied.
        if (string.IsNullOrWhiteSpace(path) || plan is null)
            return false;
        var state = For(path);
        lock (state)
            return state.Source is not null && plan.IncludeZ &&
                plan.Profile == ushort.MaxValue &&
                string.Equals(state.Source, plan.SourceSha256, StringComparison.OrdinalIgnoreCase) &&
                state.Crc == plan.NormalizedCrc32 &&
                (firmware is null || state.Firmware == firmware.Value);
    }

    /// <summary>The pre-start guard. "Unknown/different" is a clean retryable failure.</summary>
    internal static void Require(string path, Mm3dGridDownloadPlan? plan, uint? firmware = null)
    {
        if (!Matches(path, plan, firmware))
            throw new CC3DHostPreStartRejectedException(
                "当前镜头档尚未确认写入此板卡，或连接/镜头档已改变。请应用当前镜头档；本次未下发校正表或启动打标。");
    }

    /// <summary>
    /// Records certainty only after one complete source from a write session that was
    /// still current when its last ACK/factory sequence finished. A stale session cannot
    /// overwrite a newer endpoint or correction.
    /// </summary>
    internal static void Confirm(string path, long generation, Mm3dGridDownloadPlan plan, uint firmware)
    {
        var state = For(path);
        lock (state)
        {
            // Any generation other than the latest throws and leaves the recorded entry untouched.
            if (state.Generation != generation)
                throw new InvalidOperationException("镜头档下发期间板卡连接已改变，本次确认已失效。");
            state.Source = plan.SourceSha256;
            state.Crc = plan.NormalizedCrc32;
            state.Firmware = firmware;
        }
    }

    private sealed class ChannelLease(SemaphoreSlim channel) : IDisposable
    {
        private SemaphoreSlim? _channel = channel;
        /// <summary>
        /// Exchange makes disposal idempotent, so the slot is released once even if disposed twice.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _channel, null)?.Release();
    }

    /// <summary>
    /// Exclusivity for one native CC3D endpoint. Callers choose whether to wait
    /// a startup job on the same receiver or reject an unrelated table apply at once.
    /// With requireNoMutation the caller must not run behind another holder's table write:
    /// a held endpoint throws at once, as without wait.
    /// </summary>
    internal static async Task<IDisposable> AcquireAsync(string path, CancellationToken ct,
        bool wait = true, bool requireNoMutation = false)
    {
        // Only one lease per endpoint is held at a time. Without wait, a busy endpoint throws at
        // once instead of queuing. The lease must be disposed to free the endpoint.
        var state = For(path);
        if (wait && !requireNoMutation)
            await state.Channel.WaitAsync(ct).ConfigureAwait(false);
        else if (!await state.Channel.WaitAsync(0, ct).ConfigureAwait(false))
            throw new InvalidOperationException("板卡任务正在执行，镜头档尚未下发，请待任务结束后应用。");
        return new ChannelLease(state.Channel);
    }
}
