/*
 * Queues production log records from any thread and writes them one at a time on a single
 * background task that drains an unbounded channel. Record admits an entry only while both a
 * pending-entry count and an estimated character budget have room, and the consumer releases that
 * reservation after each write, so the two counters bound memory even though the channel does not.
 * Counters, the current configuration and the failure state are shared under one lock, and each
 * queued entry carries the configuration that was current when it was recorded. FlushAsync inserts
 * a marker that completes once everything ahead of it has been processed, and disposal completes
 * the channel so the worker drains what is left and then ends.
 */
using System.Threading.Channels;

namespace TELVIBEX.Core.Diagnostics;

public sealed class ProductionLogService : IDisposable, IAsyncDisposable
{
    public const int DefaultMaximumPending = 1024;
    public const long DefaultMaximumCharacters = 2097152;
    private readonly int _maximumPending;
    private readonly long _maximumCharacters;
    private readonly Func<ProductionLogSettings, ProductionLogRecord, string> _writeOverride;
    private readonly Task _worker;
    private readonly object _gate = new();
    /// <summary>
    /// SingleReader matches the one ConsumeAsync loop; disabling synchronous continuations keeps
    /// the consumer from resuming inside a writer's TryWrite call, which is made while _gate is
    /// held.
    /// </summary>
    private readonly Channel<Entry> _queue = Channel.CreateUnbounded<Entry>(new()
    {
        SingleReader = true,
        AllowSynchronousContinuations = false
    });
    private Configuration _configuration;
    private long _accepted;
    private long _written;
    private long _failed;
    private long _dropped;
    private long _pendingCharacters;
    private int _pending;
    private string _lastError;
    private bool _closed;
    private bool _failureNotified;
    /// <summary>
    /// Starts at -1 so the first FlushAsync never matches the accepted count, which starts at zero,
    /// and always enqueues a marker.
    /// </summary>
    private long _flushSequence = -1;
    /// <summary>
    /// Task of the last marker queued; it is reused while no record has been accepted since that
    /// marker.
    /// </summary>
    private Task _flushTask;

    public event Action<ProductionLogStatus> FailureObserved;

    public ProductionLogService(ProductionLogSettings settings) :
        this(settings, DefaultMaximumPending, DefaultMaximumCharacters, null)
    {
    }

    internal ProductionLogService(ProductionLogSettings settings, int maximumPending,
        long maximumCharacters, Func<ProductionLogSettings, ProductionLogRecord, string> writeOverride)
    {
        if (maximumPending < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumPending));
        }

        if (maximumCharacters < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumCharacters));
        }

        _maximumPending = maximumPending;
        _maximumCharacters = maximumCharacters;
        _writeOverride = writeOverride;
        _configuration = new(settings
                               ?? throw new ArgumentNullException(nameof(settings)));
        // The worker starts at once and runs until Dispose completes the channel; CompleteAsync,
        // and FlushAsync after closing, wait on this task.
        _worker = Task.Run(ConsumeAsync);
    }

    public ProductionLogStatus Status
    {
        get
        {
            lock (_gate)
            {
                return new(_accepted, _written, _failed, _dropped, _pending,
                    _pendingCharacters, _lastError, _closed);
            }
        }
    }

    public ProductionLogSettings Settings
    {
        get
        {
            lock (_gate)
            {
                // Returns a copy so callers cannot change the settings that queued entries still
                // hold.
                return _configuration.Settings.Copy();
            }
        }
    }

    public void Configure(ProductionLogSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Validation runs on a private copy outside the lock, so later changes to the caller's
        // object cannot affect what was checked and stored.
        var copy = settings.Copy();
        copy.Validate();
        lock (_gate)
        {
            if (_closed)
            {
                throw new ObjectDisposedException(nameof(ProductionLogService));
            }

            _configuration = new(copy);
            // Clearing the error and the notified flag lets the next failure under the new
            // settings raise FailureObserved again.
            _lastError = null;
            _failureNotified = false;
        }
    }

    public bool Record(ProductionLogRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        ProductionLogStatus failure;
        lock (_gate)
        {
            // Kinds the current settings exclude, including every kind while logging is disabled,
            // are reported as handled without being counted or queued.
            if (!_configuration.Settings.Includes(record.Kind))
            {
                return true;
            }

            if (_closed)
            {
                _dropped++;
                failure = CaptureFailure("The production log has stopped. " +
                                         "A record was not saved.");
            }
            else
            {
                // Reserves an estimate rather than an exact size: 128 plus the lengths of the text
                // fields and the format, with null counted as zero. A 20-character message with a
                // 40-character format and no other text reserves 188.
                long length = 128L + Length(record.ObjectName) +
                    Length(record.ObjectAlias) + Length(record.Content) +
                    Length(record.Message) + Length(record.LayerName) +
                    Length(record.OutputTrigger) +
                    Length(_configuration.Settings.FormatFor(record.Kind));
                // Written as a subtraction so the check cannot overflow; a record whose estimate
                // alone exceeds the whole budget is always dropped.
                if (_pending < _maximumPending &&
                    length <= _maximumCharacters - _pendingCharacters)
                {
                    _pending++;
                    _pendingCharacters += length;
                    _accepted++;
                    // The channel is unbounded and is only completed under this same lock after
                    // _closed is set, so this write succeeds here.
                    _queue.Writer.TryWrite(new(_configuration, record, length, null));
                    return true;
                }

                _dropped++;
                failure = CaptureFailure("The production log queue is full. " +
                                         "A record was not saved.");
            }
        }

        // Observers are notified only after the lock is released.
        NotifyFailure(failure);
        return false;
    }

    /// <summary>
    /// Must be called with _gate held. Every failure updates the last error, but only the first one
    /// since construction or the last Configure returns a status, so observers hear of a run of
    /// failures once.
    /// </summary>
    private ProductionLogStatus CaptureFailure(string error)
    {
        _lastError = error;
        if (_failureNotified)
        {
            return null;
        }

        _failureNotified = true;
        return new(_accepted, _written, _failed, _dropped, _pending,
            _pendingCharacters, _lastError, _closed);
    }

    private void NotifyFailure(ProductionLogStatus failure)
    {
        // Handlers run on the thread pool so a slow observer cannot stall Record or the worker;
        // each is invoked separately so one that throws does not stop the rest, and its exception
        // is only traced.
        var handlers = FailureObserved;
        if (failure == null || handlers == null)
        {
            return;
        }

        ThreadPool.QueueUserWorkItem(_ =>
        {
            foreach (var handler in handlers.GetInvocationList().
                Cast<Action<ProductionLogStatus>>())
            {
                try
                {
                    handler(failure);
                }
                catch (Exception exception)
                {
                    System.Diagnostics.Trace.TraceError(
                        $"Production log observer: {exception}");
                }
            }
        });
    }

    public Task FlushAsync(CancellationToken cancellationToken = default)
    {
        Task flush;
        lock (_gate)
        {
            // After closing, the worker task itself is returned, since it ends only once every
            // queued entry has been processed.
            if (_closed)
            {
                flush = _worker;
            }
            else if (_flushSequence == _accepted)
            {
                flush = _flushTask;
            }
            else
            {
                // Continuations run asynchronously so awaiting callers do not resume on the worker
                // inside the consume loop.
                var marker = new TaskCompletionSource(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                _queue.Writer.TryWrite(new(null, null, 0, marker));
                _flushSequence = _accepted;
                flush = _flushTask = marker.Task;
            }
        }

        // Cancellation only ends the caller's wait; the marker stays queued and the worker still
        // reaches it.
        return cancellationToken.CanBeCanceled ? flush.WaitAsync(cancellationToken) : flush;
    }

    public Task CompleteAsync(CancellationToken cancellationToken = default)
    {
        // Dispose stops new records; the returned task finishes once the worker has processed
        // everything already queued.
        Dispose();
        return cancellationToken.CanBeCanceled ?
            _worker.WaitAsync(cancellationToken) : _worker;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_closed)
            {
                return;
            }

            _closed = true;
            // Completing the writer lets ReadAllAsync finish after the remaining entries, which
            // ends the worker task.
            _queue.Writer.TryComplete();
        }
    }

    public ValueTask DisposeAsync()
    {
        return new(CompleteAsync());
    }

    private async Task ConsumeAsync()
    {
        // Entries arrive in the order written, so reaching a flush marker means every record
        // queued before it has been attempted.
        await foreach (var (configuration, record, characters, flush) in
                       _queue.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            if (flush != null)
            {
                flush.TrySetResult();
                continue;
            }

            string failure = null;
            try
            {
                // A failure is any non-null message: the override's return value, the writer's out
                // value, or a thrown exception's message.
                if (_writeOverride != null)
                {
                    failure = _writeOverride(
                        configuration.Settings.Copy(), record);
                }
                else
                {
                    configuration.Writer.TryAppend(record, out failure);
                }
            }
            catch (Exception exception)
            {
                failure = exception.Message;
            }

            ProductionLogStatus status = null;
            lock (_gate)
            {
                // Releases the reservation made in Record using the same estimate, whether or not
                // the write succeeded.
                _pending--;
                _pendingCharacters -= characters;
                if (failure == null)
                {
                    _written++;
                }
                else
                {
                    _failed++;
                    status = CaptureFailure(failure);
                }
            }

            NotifyFailure(status);
        }
    }

    private static int Length(string text)
    {
        return text?.Length ?? 0;
    }

    /// <summary>
    /// Pairs a private settings copy with a writer built from it, so entries queued before a
    /// Configure are still written with the settings and writer in force when they were recorded.
    /// </summary>
    private sealed class Configuration
    {
        internal Configuration(ProductionLogSettings settings)
        {
            Settings = settings.Copy();
            Writer = new(Settings);
        }

        internal readonly ProductionLogSettings Settings;
        internal readonly ProductionLogWriter Writer;
    }

    /// <summary>
    /// A flush marker has a null Configuration and Record, zero Characters and a non-null Flush.
    /// </summary>
    private sealed record Entry(Configuration Configuration,
        ProductionLogRecord Record, long Characters, TaskCompletionSource Flush);
}
