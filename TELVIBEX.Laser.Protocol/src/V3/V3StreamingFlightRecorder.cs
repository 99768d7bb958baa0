/*
 * Keeps a fixed-size in-memory ring of diagnostic event records for one streaming session and,
 * when the session completes, writes them out as a CSV file with a commented header. TryCreate
 * decides from environment variables whether a recorder exists at all. The Record* methods each
 * build one wide FlightRecord and hand it to Publish, which claims a global sequence number and
 * stores the record in slot sequence % capacity. CompleteAndWrite is called once at the end: it
 * stops new writers, waits for in-flight ones to leave, snapshots the surviving records to disk
 * and returns the pooled arrays.
 */
using System.Buffers;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using TELVIBEX.Core.Laser.Usb;

namespace TELVIBEX.Laser.Protocol.V3;

internal sealed class V3StreamingFlightRecorder
{
    /// <summary>
    /// Switch for TryCreate: unset, blank or "0" disables recording, "1" selects the default folder
    /// under Documents, and any other value is taken as a target directory path.
    /// </summary>
    internal const string EnvironmentVariable = "TELVIBEX_STREAM_FLIGHT";
    /// <summary>
    /// Optional ring size override, read by ResolveCapacity; it is accepted only together with a
    /// hardware-dark streaming request.
    /// </summary>
    internal const string CapacityEnvironmentVariable = "TELVIBEX_STREAM_FLIGHT_CAPACITY";
    internal const int DefaultCapacity = 32_768;
    internal const int MaximumDiagnosticCapacity = 262_144;
    internal const bool BuildDefaultEnabled = false;
    internal const string BuildFlavor = "STANDARD_DEFAULT_OFF";

    /// <summary>
    /// Numbering matters: RecordGuard accepts only the contiguous range GuardProbe through
    /// GuardFailure (6 to 11), so guard kinds must stay inside that range.
    /// </summary>
    internal enum EventKind : byte
    {
        SessionBegin = 1,
        Ep2Batch = 2,
        BatchAckAccepted = 3,
        BatchAckRejected = 4,
        Status = 5,
        GuardProbe = 6,
        GuardPlan = 7,
        GuardPacketDelivered = 8,
        GuardBarrier = 9,
        GuardRelease = 10,
        GuardFailure = 11,
        SessionSuccess = 12,
        SessionFailure = 13,
        EmergencyAbortAttempt = 14,
        EmergencyAbortTerminal = 15,
    }

    /// <summary>
    /// One flat row type shared by every event kind; each Record* method fills only the fields its
    /// event uses, and the rest keep their defaults (zero, or NaN for the guard and ack-age doubles
    /// set in NewRecord).
    /// </summary>
    internal struct FlightRecord
    {
        public long Sequence;
        public long MonotonicTicks;
        public int ThreadId;
        public EventKind Kind;
        public int Success;
        public long BatchOrdinal;
        public long SentBefore;
        public int PointCount;
        public int ByteCount;
        public long PhysicalCycles;
        public long SubmitBeginTicks;
        public long SubmitEndTicks;
        public long PreviousSubmitEndTicks;
        public int ProducerQueueDepth;
        public int FifoFill;
        public ushort FirstX, FirstY, FirstHold;
        public byte FirstLaser, FirstPower;
        public ushort LastX, LastY, LastHold;
        public byte LastLaser, LastPower;
        public long AckGeneration;
        public long AckCompleted;
        public long AckRawCompleted;
        public long AckFpgaElapsedMilliseconds;
        public long AckReceiveMonotonicTicks;
        public int AckBatchSequence;
        public int AckStatus;
        public int StatusTick;
        public int StatusFrameSequence;
        public int SessionStatus;
        public int AlarmFlags;
        public int CurrentX;
        public int CurrentY;
        public int GuardPacketOrdinal;
        public long GuardBarrierGeneration;
        public long GuardDeliveredCycles;
        public double GuardLeadBeforeMilliseconds;
        public double GuardPlannedLeadMilliseconds;
        public double GuardContinuityBeforeMilliseconds;
        public double GuardContinuityAfterMilliseconds;
        public double GuardMeasuredLeadMilliseconds;
        public double EffectiveAckAgeMilliseconds;
        public int AbortOperation;
        public int AbortAttempt;
        public uint AbortFlags;
    }

    /// <summary>
    /// Ring storage rented from ArrayPool; the rented array may be longer than _capacity, so every
    /// index is taken modulo _capacity and never modulo the array length.
    /// </summary>
    private readonly FlightRecord[] _records;
    /// <summary>
    /// Per-slot commit marker: holds the sequence whose record was fully stored in that slot, or -1
    /// if no record has been stored there yet; WriteSnapshot trusts a slot only when this matches
    /// the expected sequence.
    /// </summary>
    private readonly long[] _committedSequences;
    private readonly int _capacity;
    private readonly long _createdUtcTicks;
    private readonly long _startMonotonicTicks;
    private readonly bool _pointOnly;
    private readonly uint _flags;
    private readonly string _transportType;
    private readonly bool _denseTwoFrameActive;
    /// <summary>
    /// Starts at -1 so the first Interlocked.Increment in Publish yields sequence 0, and
    /// TotalRecordCount is simply this value plus one.
    /// </summary>
    private long _nextSequence = -1;
    /// <summary>
    /// End timestamp of the most recent Ep2 batch, swapped atomically in RecordEp2Batch; 0 means no
    /// batch has been recorded yet.
    /// </summary>
    private long _lastEp2EndTicks;
    /// <summary>
    /// Gate checked by TryEnterWriter; set to 0 by CompleteAndWrite to stop further publishing.
    /// </summary>
    private int _accepting = 1;
    /// <summary>
    /// Count of threads currently inside Publish; CompleteAndWrite waits for it to reach 0 before
    /// reading or returning the arrays.
    /// </summary>
    private int _activeWriters;
    /// <summary>
    /// Set to 1 by the first CompleteAndWrite call so later calls return immediately.
    /// </summary>
    private int _completed;
    private int _buffersReturned;
    private int _buffersRetained;

    /// <summary>
    /// Test hook invoked inside Publish after the writer count has been raised, letting a test hold
    /// a writer active while completion runs.
    /// </summary>
    internal Action? PublishEnteredForTest { get; set; }

    internal string FilePath { get; }
    internal string SessionId { get; }
    internal Exception? WriterError { get; private set; }
    internal long WrittenRecordCount { get; private set; }
    internal long TotalRecordCount => Math.Max(0L, Volatile.Read(ref _nextSequence) + 1L);
    /// <summary>
    /// Records lost to ring wraparound; for example capacity 16 with 20 published records gives 4.
    /// </summary>
    internal long DroppedRecordCount => Math.Max(0L, TotalRecordCount - _capacity);
    internal bool BuffersReturned => Volatile.Read(ref _buffersReturned) != 0;
    internal bool BuffersRetainedForSafety => Volatile.Read(ref _buffersRetained) != 0;
    internal bool AcceptingRecordsForTest => Volatile.Read(ref _accepting) != 0;
    internal int ActiveWriterCountForTest => Volatile.Read(ref _activeWriters);

    /// <summary>
    /// Private so that construction goes only through TryCreate or CreateForTest.
    /// </summary>
    private V3StreamingFlightRecorder(
        string filePath,
        string sessionId,
        bool pointOnly,
        uint flags,
        string transportType,
        bool denseTwoFrameActive,
        int capacity)
    {
        // A ring smaller than 16 slots is rejected outright.
        if (capacity < 16)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity));
        }

        FilePath = filePath;
        SessionId = sessionId;
        _pointOnly = pointOnly;
        _flags = flags;
        _transportType = string.IsNullOrWhiteSpace(transportType) ? "unknown" : transportType;
        _denseTwoFrameActive = denseTwoFrameActive;
        // Both buffers are rented and later returned in CompleteAndWrite unless writers fail to
        // quiesce.
        _records = ArrayPool<FlightRecord>.Shared.Rent(capacity);
        _committedSequences = ArrayPool<long>.Shared.Rent(capacity);
        _capacity = capacity;
        // Only the first _capacity entries are marked empty, because only those indices are ever
        // used even if the pool handed back a longer array.
        Array.Fill(_committedSequences, -1L, 0, _capacity);
        _createdUtcTicks = DateTime.UtcNow.Ticks;
        // Baseline for the elapsed_us column; each row's time is measured from this timestamp.
        _startMonotonicTicks = Stopwatch.GetTimestamp();
    }

    internal static V3StreamingFlightRecorder? TryCreate(
        bool pointOnly,
        uint flags,
        string transportType,
        bool denseTwoFrameActive)
    {
        // Returns null when recording is off or setup fails, so callers must handle a missing
        // recorder.
        string? raw = Environment.GetEnvironmentVariable(EnvironmentVariable);
        if (string.Equals(raw, "0", StringComparison.Ordinal))
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Every failure in here returns null, including a capacity override rejected by
        // ResolveCapacity, so a bad setting disables recording instead of failing the session.
        try
        {
            string directory = string.IsNullOrWhiteSpace(raw) || string.Equals(raw, "1", StringComparison.Ordinal)
                ? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    "TELVIBEX_TestLogs",
                    "StreamingFlight")
                : Path.GetFullPath(raw.Trim());
            Directory.CreateDirectory(directory);
            // A fresh GUID both identifies the session in the header and makes the file name
            // unique alongside the local timestamp.
            var sessionId = Guid.NewGuid().ToString("N");
            string file = $"stream_flight_{DateTime.Now:yyyyMMdd_HHmmss_fff}_{sessionId}.csv";
            int capacity = ResolveCapacity();
            return new V3StreamingFlightRecorder(
                Path.Combine(directory, file),
                sessionId,
                pointOnly,
                flags,
                transportType,
                denseTwoFrameActive,
                capacity);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The two optional parameters let tests supply the environment lookup and the hardware-dark
    /// flag; by default it reads the real environment and V3LaserHardwareService.
    /// </summary>
    internal static int ResolveCapacity(
        Func<string, string?>? readEnvironmentVariable = null,
        bool? hardwareDarkRunStreamingRequested = null)
    {
        readEnvironmentVariable ??= Environment.GetEnvironmentVariable;
        string? raw = readEnvironmentVariable(CapacityEnvironmentVariable);
        // A blank or unset override falls back to the default without consulting the hardware-dark
        // flag.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return DefaultCapacity;
        }

        bool requested = hardwareDarkRunStreamingRequested
                         ?? V3LaserHardwareService.IsHardwareDarkRunStreamingRequested;
        if (!requested)
        {
            throw new InvalidOperationException(
                $"{CapacityEnvironmentVariable} is allowed only for an exact hardware-dark streaming session.");
        }

        // NumberStyles.None rejects signs, surrounding whitespace and thousands separators, so "
        // 40000" or "+40000" fails; the accepted range is 32768 through 262144 inclusive.
        if (!int.TryParse(
                raw,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out int capacity) ||
            capacity < DefaultCapacity ||
            capacity > MaximumDiagnosticCapacity)
        {
            throw new InvalidOperationException(
                $"{CapacityEnvironmentVariable} must be an integer from {DefaultCapacity} through {MaximumDiagnosticCapacity}.");
        }

        return capacity;
    }

    /// <summary>
    /// Builds a recorder at a given path with fixed session and transport values, creating the
    /// parent directory first; it bypasses the environment checks and ResolveCapacity.
    /// </summary>
    internal static V3StreamingFlightRecorder CreateForTest(
        string filePath,
        int capacity = 256,
        bool denseTwoFrameActive = false)
    {
        string fullPath = Path.GetFullPath(filePath);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        return new V3StreamingFlightRecorder(
            fullPath,
            "test-session",
            pointOnly: false,
            16384u,
            "test-transport",
            denseTwoFrameActive,
            capacity);
    }

    internal void RecordSessionBegin()
    {
        FlightRecord record = NewRecord(EventKind.SessionBegin);
        Publish(ref record);
    }

    /// <summary>
    /// Called by CompleteAndWrite before it closes the gate, so the outcome row is normally the
    /// last record in the snapshot.
    /// </summary>
    internal void RecordSessionOutcome(bool success)
    {
        FlightRecord record = NewRecord(success ? EventKind.SessionSuccess : EventKind.SessionFailure);
        record.Success = success ? 1 : 0;
        Publish(ref record);
    }

    /// <summary>
    /// Records one Ep2 batch submission with timing, queue state and the first and last points of
    /// the batch.
    /// </summary>
    internal void RecordEp2Batch(
        long batchOrdinal,
        long sentBefore,
        int pointCount,
        int byteCount,
        long physicalCycles,
        long submitBeginTicks,
        long submitEndTicks,
        int producerQueueDepth,
        int fifoFill,
        in ILaserProtocol.V3Point first,
        in ILaserProtocol.V3Point last,
        bool success)
    {
        FlightRecord record = NewRecord(EventKind.Ep2Batch);
        record.Success = success ? 1 : 0;
        record.BatchOrdinal = batchOrdinal;
        record.SentBefore = sentBefore;
        record.PointCount = pointCount;
        record.ByteCount = byteCount;
        record.PhysicalCycles = physicalCycles;
        record.SubmitBeginTicks = submitBeginTicks;
        record.SubmitEndTicks = submitEndTicks;
        // Atomically stores this batch's end and returns the previous one, giving WriteRecord the
        // gap since the prior submission; the first batch gets 0, which WriteRecord renders as an
        // empty gap cell.
        record.PreviousSubmitEndTicks = Interlocked.Exchange(ref _lastEp2EndTicks, submitEndTicks);
        record.ProducerQueueDepth = producerQueueDepth;
        record.FifoFill = fifoFill;
        record.FirstX = first.X;
        record.FirstY = first.Y;
        record.FirstHold = first.HoldCycles;
        // Laser enable is stored as 0 or 1 so it prints as a number in the CSV.
        record.FirstLaser = (byte)(first.LaserEn ? 1 : 0);
        record.FirstPower = first.Power;
        record.LastX = last.X;
        record.LastY = last.Y;
        record.LastHold = last.HoldCycles;
        record.LastLaser = (byte)(last.LaserEn ? 1 : 0);
        record.LastPower = last.Power;
        Publish(ref record);
    }

    /// <summary>
    /// Records an acknowledgement; it is timestamped with the receive time passed in, not the time
    /// of this call, so ack rows reflect when the ack arrived.
    /// </summary>
    internal void RecordBatchAck(
        bool accepted,
        byte batchSequence,
        byte status,
        uint rawCompleted,
        long generation,
        long completed,
        long fpgaElapsedMilliseconds,
        long receiveMonotonicTicks)
    {
        FlightRecord record = NewRecord(
            accepted ? EventKind.BatchAckAccepted : EventKind.BatchAckRejected,
            receiveMonotonicTicks);
        record.Success = accepted ? 1 : 0;
        record.AckBatchSequence = batchSequence;
        record.AckStatus = status;
        record.AckRawCompleted = rawCompleted;
        record.AckGeneration = generation;
        record.AckCompleted = completed;
        record.AckFpgaElapsedMilliseconds = fpgaElapsedMilliseconds;
        record.AckReceiveMonotonicTicks = receiveMonotonicTicks;
        Publish(ref record);
    }

    /// <summary>
    /// Records one device status frame; FifoFill shares the same column as the batch queue fill.
    /// </summary>
    internal void RecordStatus(in ILaserProtocol.V3Status status, int statusTick)
    {
        FlightRecord record = NewRecord(EventKind.Status);
        record.StatusTick = statusTick;
        record.StatusFrameSequence = status.FrameSeq;
        record.SessionStatus = status.SessionStatus;
        record.AlarmFlags = status.AlarmFlags;
        record.FifoFill = status.FifoFill;
        record.CurrentX = status.CurrentX;
        record.CurrentY = status.CurrentY;
        Publish(ref record);
    }

    /// <summary>
    /// Shared entry for every guard event; unspecified timings stay NaN and print as empty cells.
    /// </summary>
    internal void RecordGuard(
        EventKind kind,
        double leadBeforeMilliseconds = double.NaN,
        double plannedLeadMilliseconds = double.NaN,
        double continuityBeforeMilliseconds = double.NaN,
        double continuityAfterMilliseconds = double.NaN,
        double measuredLeadMilliseconds = double.NaN,
        double effectiveAckAgeMilliseconds = double.NaN,
        int packetOrdinal = 0,
        long barrierGeneration = 0,
        long deliveredCycles = 0,
        bool success = true)
    {
        // Any kind outside GuardProbe..GuardFailure throws before anything is recorded.
        if (kind is < EventKind.GuardProbe or > EventKind.GuardFailure)
        {
            throw new ArgumentOutOfRangeException(nameof(kind));
        }

        FlightRecord record = NewRecord(kind);
        record.Success = success ? 1 : 0;
        record.GuardPacketOrdinal = packetOrdinal;
        record.GuardBarrierGeneration = barrierGeneration;
        record.GuardDeliveredCycles = deliveredCycles;
        record.GuardLeadBeforeMilliseconds = leadBeforeMilliseconds;
        record.GuardPlannedLeadMilliseconds = plannedLeadMilliseconds;
        record.GuardContinuityBeforeMilliseconds = continuityBeforeMilliseconds;
        record.GuardContinuityAfterMilliseconds = continuityAfterMilliseconds;
        record.GuardMeasuredLeadMilliseconds = measuredLeadMilliseconds;
        record.EffectiveAckAgeMilliseconds = effectiveAckAgeMilliseconds;
        Publish(ref record);
    }

    /// <summary>
    /// Records one emergency-abort step, packing the boolean outcomes into a bit mask.
    /// </summary>
    internal void RecordEmergencyAbort(
        int operation,
        int attempt,
        bool resetAttempted,
        bool resetSucceeded,
        bool stopSupported,
        bool stopRequested,
        bool stopAttempted,
        bool stopWriteSucceeded,
        bool abortAttempted,
        bool abortWriteSucceeded,
        bool idleConfirmed,
        bool redReleaseAttempted,
        bool redReleaseSucceeded,
        bool terminal,
        bool success)
    {
        FlightRecord record = NewRecord(
            terminal ? EventKind.EmergencyAbortTerminal : EventKind.EmergencyAbortAttempt);
        record.Success = success ? 1 : 0;
        record.AbortOperation = operation;
        record.AbortAttempt = attempt;
        // Bits 0 through 11 map in order to the twelve abort_* flag columns that WriteRecord emits
        // via WriteFlag; adding a flag requires extending both sides in the same order.
        uint flags = 0;
        if (resetAttempted) flags |= 1u << 0;
        if (resetSucceeded) flags |= 1u << 1;
        if (stopSupported) flags |= 1u << 2;
        if (stopRequested) flags |= 1u << 3;
        if (stopAttempted) flags |= 1u << 4;
        if (stopWriteSucceeded) flags |= 1u << 5;
        if (abortAttempted) flags |= 1u << 6;
        if (abortWriteSucceeded) flags |= 1u << 7;
        if (idleConfirmed) flags |= 1u << 8;
        if (redReleaseAttempted) flags |= 1u << 9;
        if (redReleaseSucceeded) flags |= 1u << 10;
        if (terminal) flags |= 1u << 11;
        record.AbortFlags = flags;
        Publish(ref record);
    }

    /// <summary>
    /// Ends recording and writes the file once; later calls do nothing, and file errors are kept in
    /// WriterError instead of being thrown.
    /// </summary>
    internal void CompleteAndWrite(bool success, string detail)
    {
        if (Interlocked.Exchange(ref _completed, 1) != 0)
        {
            return;
        }

        // The outcome is published while the gate is still open so it lands in the ring.
        RecordSessionOutcome(success);
        // Closing the gate before waiting pairs with the recheck in TryEnterWriter: any writer
        // that slipped past the first check sees 0 on the recheck and leaves.
        Volatile.Write(ref _accepting, 0);
        // Waits up to 2000 ms; if writers are still inside Publish, the arrays are kept rather
        // than returned so a late write cannot land in memory the pool has handed to someone else.
        if (!SpinWait.SpinUntil(() => Volatile.Read(ref _activeWriters) == 0, 2_000))
        {
            WriterError = new TimeoutException(
                "Streaming flight recorder writers did not quiesce within 2000 ms; buffers retained for safety.");
            Volatile.Write(ref _buffersRetained, 1);
            return;
        }

        try
        {
            WriteSnapshot(success, detail);
        }
        catch (Exception exception)
        {
            WriterError = exception;
        }
        finally
        {
            // Returned without clearing, on both the success and failure paths of the snapshot,
            // once no writer can touch them.
            ArrayPool<FlightRecord>.Shared.Return(_records, clearArray: false);
            ArrayPool<long>.Shared.Return(_committedSequences, clearArray: false);
            Volatile.Write(ref _buffersReturned, 1);
        }
    }

    /// <summary>
    /// Uses the supplied timestamp when it is positive, otherwise the current Stopwatch reading;
    /// guard and ack-age doubles start as NaN so non-guard rows leave those columns blank.
    /// </summary>
    private FlightRecord NewRecord(EventKind kind, long monotonicTicks = 0)
    {
        return new FlightRecord
        {
            MonotonicTicks = monotonicTicks > 0 ? monotonicTicks : Stopwatch.GetTimestamp(),
            ThreadId = Environment.CurrentManagedThreadId,
            Kind = kind,
            GuardLeadBeforeMilliseconds = double.NaN,
            GuardPlannedLeadMilliseconds = double.NaN,
            GuardContinuityBeforeMilliseconds = double.NaN,
            GuardContinuityAfterMilliseconds = double.NaN,
            GuardMeasuredLeadMilliseconds = double.NaN,
            EffectiveAckAgeMilliseconds = double.NaN,
        };
    }

    /// <summary>
    /// Drops the record silently when the gate is closed.
    /// </summary>
    private void Publish(ref FlightRecord record)
    {
        if (!TryEnterWriter())
        {
            return;
        }

        try
        {
            PublishEnteredForTest?.Invoke();
            // The sequence decides the slot; with capacity 16, sequence 17 goes to index 1 and
            // overwrites sequence 1, which is how old records age out.
            long sequence = Interlocked.Increment(ref _nextSequence);
            int index = (int)(sequence % _capacity);
            record.Sequence = sequence;
            // The record is stored before the commit marker is published with Volatile.Write, so a
            // matching marker means the slot's contents were fully written.
            _records[index] = record;
            Volatile.Write(ref _committedSequences[index], sequence);
        }
        finally
        {
            // Always released in finally so a failing hook or store cannot leave CompleteAndWrite
            // waiting on a phantom writer.
            Interlocked.Decrement(ref _activeWriters);
        }
    }

    /// <summary>
    /// Check, increment, recheck: the second read closes the window where completion flips the gate
    /// between the first check and the increment.
    /// </summary>
    private bool TryEnterWriter()
    {
        if (Volatile.Read(ref _accepting) == 0)
        {
            return false;
        }

        Interlocked.Increment(ref _activeWriters);
        if (Volatile.Read(ref _accepting) != 0)
        {
            return true;
        }

        Interlocked.Decrement(ref _activeWriters);
        return false;
    }

    /// <summary>
    /// Writes to a .tmp file first and swaps it into place only after it has been closed, so an
    /// interrupted write does not leave a partial file at FilePath.
    /// </summary>
    private void WriteSnapshot(bool success, string detail)
    {
        string temporaryPath = FilePath + ".tmp";
        // Read after writers have quiesced, so this is the final sequence; first is the oldest
        // sequence still in the ring, for example last 19 with capacity 16 gives first 4.
        long last = Volatile.Read(ref _nextSequence);
        long first = Math.Max(0, last - _capacity + 1);
        long written = 0;
        using (var writer = new StreamWriter(temporaryPath, append: false, new UTF8Encoding(false), 1 << 20))
        {
            writer.WriteLine("# V3 streaming in-memory flight recorder");
            writer.WriteLine("# schema=V3StreamingFlight/2");
            writer.WriteLine($"# created_utc={new DateTime(_createdUtcTicks, DateTimeKind.Utc):O}, session_id={SessionId}");
            writer.WriteLine($"# format={(_pointOnly ? "12B" : "36B")}, flags=0x{_flags:X8}, build={BuildFlavor}, stopwatch_frequency={Stopwatch.Frequency}");
            // Fixed descriptive header values; only the active flag comes from this instance.
            writer.WriteLine($"# dense_two_frame_active={_denseTwoFrameActive}, dense_two_frame_build=TELVIBEX_DENSE_TWO_FRAME_STANDARD_DEFAULT_OFF, dense_frame_span_max=4, dense_maximum_step_mm={0.105:F3}, rollback_env=TELVIBEX_V3_TWO_FRAME_DENSE");
            string? protocolAssemblyPath = typeof(V3StreamingFlightRecorder).Assembly.Location;
            writer.WriteLine($"# process_id={Environment.ProcessId}, process_64bit={Environment.Is64BitProcess}, os_64bit={Environment.Is64BitOperatingSystem}, runtime={Environment.Version}, os={SanitizeComment(Environment.OSVersion.VersionString)}");
            writer.WriteLine($"# transport={SanitizeComment(_transportType)}, base_directory={SanitizeComment(AppContext.BaseDirectory)}");
            // The assembly hash identifies the exact protocol binary; if it cannot be read, the
            // header shows an unavailable marker instead of failing the snapshot.
            writer.WriteLine($"# protocol_assembly={SanitizeComment(protocolAssemblyPath)}, protocol_version={typeof(V3StreamingFlightRecorder).Assembly.GetName().Version}, protocol_sha256={ComputeFileSha256(protocolAssemblyPath)}");
            writer.WriteLine($"# outcome={(success ? "success" : "failure")}, detail={SanitizeComment(detail)}");
            // Same arithmetic as TotalRecordCount and DroppedRecordCount, computed from the
            // snapshot's last sequence.
            writer.WriteLine($"# capacity={_capacity}, total={Math.Max(0L, last + 1L)}, overwritten={Math.Max(0L, last + 1L - _capacity)}");
            // Column order here must match the write order in WriteRecord exactly.
            writer.WriteLine("sequence,event,elapsed_us,thread_id,success,batch,sent_before,point_count,byte_count,physical_cycles,submit_us,submit_gap_us,producer_queue_depth,fifo_fill,first_x,first_y,first_hold,first_laser,first_power,last_x,last_y,last_hold,last_laser,last_power,ack_generation,ack_completed,ack_raw_completed,ack_fpga_elapsed_ms,ack_receive_ticks,ack_batch_seq,ack_status,status_tick,status_frame_seq,session_status,alarm_flags,current_x,current_y,guard_packet,guard_barrier_generation,guard_delivered_cycles,guard_lead_before_ms,guard_planned_lead_ms,guard_continuity_before_ms,guard_continuity_after_ms,guard_measured_lead_ms,effective_ack_age_ms,abort_operation,abort_attempt,abort_reset_attempted,abort_reset_ok,abort_stop_supported,abort_stop_requested,abort_stop_attempted,abort_stop_ok,abort_write_attempted,abort_write_ok,abort_idle_confirmed,abort_red_release_attempted,abort_red_release_ok,abort_terminal");
            for (long sequence = first; sequence <= last; sequence++)
            {
                int index = (int)(sequence % _capacity);
                // Skips slots whose marker does not match, such as a slot never committed for this
                // sequence.
                if (Volatile.Read(ref _committedSequences[index]) != sequence)
                {
                    continue;
                }

                FlightRecord record = _records[index];
                // Second check against the copied record itself; both must agree before the row is
                // written.
                if (record.Sequence != sequence)
                {
                    continue;
                }

                WriteRecord(writer, record);
                written++;
            }
        }

        // File.Move without overwrite fails if the target exists, so any earlier file at this path
        // is deleted first.
        if (File.Exists(FilePath))
        {
            File.Delete(FilePath);
        }

        File.Move(temporaryPath, FilePath);
        // Set only after the move succeeds; on any earlier exception it keeps its previous value.
        WrittenRecordCount = written;
    }

    private void WriteRecord(StreamWriter writer, in FlightRecord record)
    {
        CultureInfo culture = CultureInfo.InvariantCulture;
        // Converts Stopwatch ticks to microseconds since construction; for example 25,000 ticks at
        // a frequency of 10,000,000 gives 2500.000 us.
        double elapsedMicroseconds =
            (record.MonotonicTicks - _startMonotonicTicks) * 1_000_000.0 / Stopwatch.Frequency;
        // Non-batch rows have begin and end both 0, so the duration is NaN and prints as an empty
        // cell.
        double submitMicroseconds = record.SubmitEndTicks > record.SubmitBeginTicks
            ? (record.SubmitEndTicks - record.SubmitBeginTicks) * 1_000_000.0 / Stopwatch.Frequency
            : double.NaN;
        // The gap is computed only when a previous batch end exists and this batch began at or
        // after it; otherwise the cell is left empty.
        double gapMicroseconds = record.PreviousSubmitEndTicks > 0 && record.SubmitBeginTicks >= record.PreviousSubmitEndTicks
            ? (record.SubmitBeginTicks - record.PreviousSubmitEndTicks) * 1_000_000.0 / Stopwatch.Frequency
            : double.NaN;

        writer.Write(record.Sequence.ToString(culture)); writer.Write(',');
        // The enum is written by its name, not its numeric value.
        writer.Write(record.Kind); writer.Write(',');
        writer.Write(elapsedMicroseconds.ToString("F3", culture)); writer.Write(',');
        writer.Write(record.ThreadId.ToString(culture)); writer.Write(',');
        writer.Write(record.Success.ToString(culture)); writer.Write(',');
        writer.Write(record.BatchOrdinal.ToString(culture)); writer.Write(',');
        writer.Write(record.SentBefore.ToString(culture)); writer.Write(',');
        writer.Write(record.PointCount.ToString(culture)); writer.Write(',');
        writer.Write(record.ByteCount.ToString(culture)); writer.Write(',');
        writer.Write(record.PhysicalCycles.ToString(culture)); writer.Write(',');
        WriteDouble(writer, submitMicroseconds, culture); writer.Write(',');
        WriteDouble(writer, gapMicroseconds, culture); writer.Write(',');
        writer.Write(record.ProducerQueueDepth.ToString(culture)); writer.Write(',');
        writer.Write(record.FifoFill.ToString(culture)); writer.Write(',');
        writer.Write(record.FirstX.ToString(culture)); writer.Write(',');
        writer.Write(record.FirstY.ToString(culture)); writer.Write(',');
        writer.Write(record.FirstHold.ToString(culture)); writer.Write(',');
        writer.Write(record.FirstLaser.ToString(culture)); writer.Write(',');
        writer.Write(record.FirstPower.ToString(culture)); writer.Write(',');
        writer.Write(record.LastX.ToString(culture)); writer.Write(',');
        writer.Write(record.LastY.ToString(culture)); writer.Write(',');
        writer.Write(record.LastHold.ToString(culture)); writer.Write(',');
        writer.Write(record.LastLaser.ToString(culture)); writer.Write(',');
        writer.Write(record.LastPower.ToString(culture)); writer.Write(',');
        writer.Write(record.AckGeneration.ToString(culture)); writer.Write(',');
        writer.Write(record.AckCompleted.ToString(culture)); writer.Write(',');
        writer.Write(record.AckRawCompleted.ToString(culture)); writer.Write(',');
        writer.Write(record.AckFpgaElapsedMilliseconds.ToString(culture)); writer.Write(',');
        writer.Write(record.AckReceiveMonotonicTicks.ToString(culture)); writer.Write(',');
        writer.Write(record.AckBatchSequence.ToString(culture)); writer.Write(',');
        writer.Write(record.AckStatus.ToString(culture)); writer.Write(',');
        writer.Write(record.StatusTick.ToString(culture)); writer.Write(',');
        writer.Write(record.StatusFrameSequence.ToString(culture)); writer.Write(',');
        writer.Write(record.SessionStatus.ToString(culture)); writer.Write(',');
        writer.Write(record.AlarmFlags.ToString(culture)); writer.Write(',');
        writer.Write(record.CurrentX.ToString(culture)); writer.Write(',');
        writer.Write(record.CurrentY.ToString(culture)); writer.Write(',');
        writer.Write(record.GuardPacketOrdinal.ToString(culture)); writer.Write(',');
        writer.Write(record.GuardBarrierGeneration.ToString(culture)); writer.Write(',');
        writer.Write(record.GuardDeliveredCycles.ToString(culture)); writer.Write(',');
        WriteDouble(writer, record.GuardLeadBeforeMilliseconds, culture); writer.Write(',');
        WriteDouble(writer, record.GuardPlannedLeadMilliseconds, culture); writer.Write(',');
        WriteDouble(writer, record.GuardContinuityBeforeMilliseconds, culture); writer.Write(',');
        WriteDouble(writer, record.GuardContinuityAfterMilliseconds, culture); writer.Write(',');
        WriteDouble(writer, record.GuardMeasuredLeadMilliseconds, culture); writer.Write(',');
        WriteDouble(writer, record.EffectiveAckAgeMilliseconds, culture); writer.Write(',');
        writer.Write(record.AbortOperation.ToString(culture)); writer.Write(',');
        writer.Write(record.AbortAttempt.ToString(culture)); writer.Write(',');
        // Bits 0..11 correspond in order to the flags packed in RecordEmergencyAbort.
        WriteFlag(writer, record.AbortFlags, 0); writer.Write(',');
        WriteFlag(writer, record.AbortFlags, 1); writer.Write(',');
        WriteFlag(writer, record.AbortFlags, 2); writer.Write(',');
        WriteFlag(writer, record.AbortFlags, 3); writer.Write(',');
        WriteFlag(writer, record.AbortFlags, 4); writer.Write(',');
        WriteFlag(writer, record.AbortFlags, 5); writer.Write(',');
        WriteFlag(writer, record.AbortFlags, 6); writer.Write(',');
        WriteFlag(writer, record.AbortFlags, 7); writer.Write(',');
        WriteFlag(writer, record.AbortFlags, 8); writer.Write(',');
        WriteFlag(writer, record.AbortFlags, 9); writer.Write(',');
        WriteFlag(writer, record.AbortFlags, 10); writer.Write(',');
        WriteFlag(writer, record.AbortFlags, 11);
        writer.WriteLine();
    }

    private static void WriteFlag(StreamWriter writer, uint flags, int bit)
    {
        writer.Write((flags & (1u << bit)) != 0 ? '1' : '0');
    }

    /// <summary>
    /// NaN and infinities become empty cells; finite values get six decimals in invariant culture.
    /// </summary>
    private static void WriteDouble(StreamWriter writer, double value, CultureInfo culture)
    {
        if (!double.IsFinite(value))
        {
            return;
        }

        writer.Write(value.ToString("F6", culture));
    }

    /// <summary>
    /// Header lines start with '#', so CR and LF are replaced to keep each value on its own comment
    /// line; blank input becomes "none" and long values are cut to 512 characters.
    /// </summary>
    private static string SanitizeComment(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "none";
        }

        string sanitized = value.Replace('\r', ' ').Replace('\n', ' ');
        return sanitized.Length <= 512 ? sanitized : sanitized[..512];
    }

    /// <summary>
    /// Reads the whole file to hash it; any failure, such as a null path, is reported as
    /// "unavailable-" plus the exception type name instead of being thrown.
    /// </summary>
    private static string ComputeFileSha256(string? path)
    {
        try
        {
            using FileStream stream = File.OpenRead(path!);
            using SHA256 sha256 = SHA256.Create();
            return Convert.ToHexString(sha256.ComputeHash(stream));
        }
        catch (Exception exception)
        {
            return "unavailable-" + exception.GetType().Name;
        }
    }
}
