/*
 * Pauses a running, unpaused clock for the length of a using scope and resumes it only on the
 * first Dispose.
 */
namespace TELVIBEX.Window;

internal sealed class TiledTimingPause : IDisposable
{
    private PausableElapsedClock? _clock;

    internal TiledTimingPause(PausableElapsedClock? clock)
    {
        if (clock?.IsRunning != true || clock.IsPaused) return;
        _clock = clock;
        clock.Pause();
    }

    public void Dispose() =>
        Interlocked.Exchange(ref _clock, null)?.Resume();
}
