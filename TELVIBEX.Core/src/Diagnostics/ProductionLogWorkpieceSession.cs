/*
 * Turns the progress of a marking job into production log records. CompleteCopies logs a MarkCount
 * and a MarkTime record whenever the completed copy count rises, deriving a per-copy time from the
 * change in active elapsed time. OutputObserver, created per execution, logs an ObjectInfo record
 * for each object source once both the output attribution and a higher confirmed copy count are
 * known, in whichever order they arrive. Absolute counts add the initial count and become null if
 * the sum overflows.
 */
using TELVIBEX.Core.Laser;

namespace TELVIBEX.Core.Diagnostics;

public sealed class ProductionLogWorkpieceSession
{
    private readonly CoreContext _context;
    private readonly long _initialCount;
    private readonly object _gate = new();
    /// <summary>
    /// Starts at zero so the first completed copy's mark time is its whole elapsed time; null means
    /// no usable baseline.
    /// </summary>
    private TimeSpan? _previousActiveElapsed = TimeSpan.Zero;
    private long _completedCopies;

    public ProductionLogWorkpieceSession(CoreContext context,
        long initialCount)
    {
        _context = context;
        _initialCount = initialCount;
        _ = context?.ProductionLoggingSettings;
    }

    public long CompletedCopies
    {
        get
        {
            lock (_gate)
            {
                return _completedCopies;
            }
        }
    }

    public bool CompleteCopies(long completedCopies, TimeSpan? activeElapsed)
    {
        lock (_gate)
        {
            // Repeated or stale counts are ignored and return false.
            if (completedCopies <= _completedCopies)
            {
                return false;
            }

            // A time is derived only when exactly one copy completed and both readings exist
            // without going backwards: a previous 10 s and elapsed 14 s for copies 5 to 6 give 4
            // s, while a jump from 5 to 7 gives null.
            TimeSpan? markTime = completedCopies - _completedCopies == 1 &&
                activeElapsed is { } elapsed && _previousActiveElapsed is { } previous &&
                elapsed >= previous ? elapsed - previous : null;
            // A negative or missing reading clears the baseline, so the next copy gets no mark
            // time.
            _previousActiveElapsed = activeElapsed >= TimeSpan.Zero ?
                activeElapsed : null;
            _completedCopies = completedCopies;
            long? count = null;
            try
            {
                count = checked(_initialCount + completedCopies);
            }
            catch (OverflowException)
            {
            }

            var timestamp = DateTimeOffset.Now;
            _context?.TryRecordProductionLog(new(
                ProductionLogEvent.MarkCount, timestamp) { MarkCount = count });
            // Both records share one timestamp; MarkTime is recorded even when its time is null.
            _context?.TryRecordProductionLog(new(
                ProductionLogEvent.MarkTime, timestamp)
            {
                MarkCount = count,
                MarkTime = markTime
            });
            return true;
        }
    }

    public OutputObserver ObserveExecution(long precedingCopies)
    {
        return new(this, precedingCopies);
    }

    public sealed class OutputObserver
    {
        private readonly ProductionLogWorkpieceSession _owner;
        private readonly long _precedingCopies;
        private readonly object _gate = new();
        private MarkOutputAttribution _output;
        private int _confirmed;
        private int _recorded;

        internal OutputObserver(ProductionLogWorkpieceSession owner,
            long precedingCopies)
        {
            _owner = owner;
            _precedingCopies = precedingCopies;
        }

        public void ObserveOutput(MarkOutputAttribution output)
        {
            if (output == null)
            {
                return;
            }

            lock (_gate)
            {
                _output = output;
                RecordConfirmed();
            }
        }

        public void ConfirmCopies(int copies)
        {
            lock (_gate)
            {
                // Confirmations that do not increase are ignored.
                if (copies <= _confirmed)
                {
                    return;
                }

                _confirmed = copies;
                RecordConfirmed();
            }
        }

        private void RecordConfirmed()
        {
            // Waits until both the output and a new confirmation are known; a jump skips
            // intermediate values, so confirming 0 to 3 logs one batch, with an initial count of
            // 100 and 5 preceding copies giving count 108.
            if (_output == null || _confirmed <= _recorded)
            {
                return;
            }

            _recorded = _confirmed;
            long? count = null;
            try
            {
                count = checked(_owner._initialCount + _precedingCopies + _confirmed);
            }
            catch (OverflowException)
            {
            }

            var timestamp = DateTimeOffset.Now;
            foreach (var source in _output.ObjectSources)
            {
                _owner._context?.TryRecordProductionLog(new(
                    ProductionLogEvent.ObjectInfo, timestamp)
                {
                    MarkCount = count,
                    ObjectName = source.Name,
                    ObjectAlias = source.Alias,
                    Content = source.Content
                });
            }
        }
    }
}
