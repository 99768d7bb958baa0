/*
 * Measures active time in raw timestamp ticks. Finished active intervals are accumulated, and the
 * open interval is added whenever Elapsed is read. Restart begins a run, optionally paused. Pause
 * and Resume split it into intervals, Stop freezes the total, and Reset clears everything. Every
 * member takes the same lock, so reads and transitions see consistent state. For example, at 1,000
 * ticks per second, running 3,000 ticks, pausing, then running 2,000 more gives an Elapsed of 5
 * seconds.
 */
namespace TELVIBEX.Window;

using System;
using System.Diagnostics;

/// <summary>
/// Reports elapsed active time on an explicit UI timer without advancing while paused.
/// </summary>
internal sealed class PausableElapsedClock
{
    private readonly Func<long> _getTimestamp;
    private readonly long _timestampFrequency;
    private readonly object _sync = new();

    private long _accumulatedTimestampTicks;
    /// <summary>
    /// Start of the currently open active interval; it is zero whenever the clock is paused or
    /// stopped.
    /// </summary>
    private long _activeSinceTimestamp;
    private bool _isRunning;
    private bool _isPaused;
    /// <summary>
    /// Stays true after Resume and Stop, and only Restart and Reset change it.
    /// </summary>
    private bool _hasPaused;

    public PausableElapsedClock()
        : this(Stopwatch.GetTimestamp, Stopwatch.Frequency)
    {
    }

    internal PausableElapsedClock(Func<long> getTimestamp, long timestampFrequency)
    {
        _getTimestamp = getTimestamp ?? throw new ArgumentNullException(nameof(getTimestamp));
        if (timestampFrequency <= 0)
            throw new ArgumentOutOfRangeException(nameof(timestampFrequency));
        _timestampFrequency = timestampFrequency;
    }

    public bool IsRunning
    {
        get
        {
            lock (_sync)
            {
                return _isRunning;
            }
        }
    }

    /// <summary>True only while a started clock is deliberately paused, not before it starts.</summary>
    public bool IsPaused
    {
        get
        {
            lock (_sync)
            {
                return _isRunning && _isPaused;
            }
        }
    }

    public bool HasPaused
    {
        get
        {
            lock (_sync)
            {
                return _hasPaused;
            }
        }
    }

    public TimeSpan Elapsed
    {
        get
        {
            lock (_sync)
            {
                return ToTimeSpan(GetElapsedTimestampTicksLocked());
            }
        }
    }

    public void Reset()
    {
        lock (_sync)
        {
            _accumulatedTimestampTicks = 0;
            _activeSinceTimestamp = 0;
            _isRunning = false;
            _isPaused = false;
            _hasPaused = false;
        }
    }

    public void Restart(bool startPaused = false)
    {
        lock (_sync)
        {
            _accumulatedTimestampTicks = 0;
            _isRunning = true;
            _isPaused = startPaused;
            _hasPaused = startPaused;
            // Starting paused counts as having paused, and no interval opens until Resume.
            _activeSinceTimestamp = startPaused ? 0 : _getTimestamp();
        }
    }

    public void Pause()
    {
        lock (_sync)
        {
            if (!_isRunning || _isPaused)
            {
                return;
            }

            // Math.Max keeps a timestamp source that goes backwards from ever subtracting
            // accumulated time.
            _accumulatedTimestampTicks += Math.Max(0L, _getTimestamp() - _activeSinceTimestamp);
            _activeSinceTimestamp = 0;
            _isPaused = true;
            _hasPaused = true;
        }
    }

    public void Resume()
    {
        lock (_sync)
        {
            // A repeated Resume is ignored, so it cannot reopen the interval and discard time
            // already run.
            if (!_isRunning || !_isPaused)
            {
                return;
            }

            _activeSinceTimestamp = _getTimestamp();
            _isPaused = false;
        }
    }

    public void Stop()
    {
        lock (_sync)
        {
            if (!_isRunning)
            {
                return;
            }

            // When stopping while paused, nothing is added, because Pause already folded that
            // interval into the total.
            if (!_isPaused)
            {
                _accumulatedTimestampTicks += Math.Max(0L, _getTimestamp() - _activeSinceTimestamp);
            }

            _activeSinceTimestamp = 0;
            _isRunning = false;
            _isPaused = false;
        }
    }

    private long GetElapsedTimestampTicksLocked()
    {
        if (!_isRunning || _isPaused)
        {
            return _accumulatedTimestampTicks;
        }

        return _accumulatedTimestampTicks
            + Math.Max(0L, _getTimestamp() - _activeSinceTimestamp);
    }

    private TimeSpan ToTimeSpan(long timestampTicks)
    {
        if (timestampTicks <= 0)
        {
            return TimeSpan.Zero;
        }

        // Decimal avoids overflowing ticks times ten million; for example, at a frequency of
        // 1,000,000, 2,500,000 ticks give 25,000,000 TimeSpan ticks (2.5 s), and the cast
        // truncates any fraction.
        decimal fullTicks = (decimal)timestampTicks * TimeSpan.TicksPerSecond / _timestampFrequency;
        if (fullTicks >= TimeSpan.MaxValue.Ticks)
        {
            return TimeSpan.MaxValue;
        }

        return TimeSpan.FromTicks((long)fullTicks);
    }
}
