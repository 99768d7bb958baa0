/*
 * Records a JSON Lines audit file for one CC3D laser operation, test-laser run or origin return.
 * Callers submit records through Write, Frame, CompletedWrite and Transfer. WriteCore stamps each
 * record with a sequence number under a lock and queues it on a bounded channel, and one
 * background task started by the constructor serializes and appends the records. Phases that
 * CriticalKey or ControlKey classify are critical and skip the raw byte budget; the first and
 * latest critical entry of each kind are also kept. Dispose completes the channel, so the writer
 * appends any kept entries it never streamed and ends with an audit_closed summary. Most recording
 * failures are caught and set Incomplete instead of reaching the caller.
 */
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Laser.Calibration;

namespace TELVIBEX.Laser.Protocol.CC3D;

internal sealed class CC3DMarkingAudit : IDisposable
{
    /// <summary>
    /// Capacity of the bounded queue; once it holds this many unread entries, TryWrite in WriteCore
    /// fails instead of blocking.
    /// </summary>
    internal const int QueueCapacity = 2048;
    /// <summary>
    /// Number of distinct critical kinds whose first and latest entries are kept; a kind beyond
    /// this is still queued but not kept, and the audit is marked incomplete.
    /// </summary>
    internal const int MaximumCriticalKinds = 64;
    /// <summary>
    /// A critical line whose UTF-8 size plus two line-ending bytes exceeds this is rewritten in
    /// truncated form by SerializeEntry.
    /// </summary>
    internal const int MaximumCriticalEntryBytes = 32 * 1024;
    /// <summary>
    /// Byte budget for critical lines streamed during the run; a critical entry that would cross it
    /// is skipped and can only reach the file later from the kept copies.
    /// </summary>
    internal const int CriticalStreamingBytes = 512 * 1024;
    /// <summary>
    /// Reported as maximumAdditionalBytes in the closing record.
    /// </summary>
    internal const int MaximumAdditionalBytes = 4608 * 1024 + 4 * 1024;
    /// <summary>
    /// Named float literals let NaN or Infinity inside data serialize as strings instead of making
    /// the serializer throw.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    /// <summary>
    /// One audit line. The lowercase positional properties become the JSON field names, and the
    /// mutable fields below are not serialized because System.Text.Json skips fields by default.
    /// </summary>
    private sealed record Entry(DateTimeOffset timestamp, long monotonicTicks,
        long monotonicFrequency, int sequence, string phase, object? data,
        string? error, CC3DListFailureEvidence? listCleanup)
    {
        /// <summary>
        /// Critical marks entries that skip the raw budget. Written is set by the writer task so
        /// the closing pass skips entries it already streamed. TruncationCounted keeps a truncated
        /// entry from being counted twice when it is serialized again in that pass.
        /// </summary>
        internal bool Critical;
        internal bool Written;
        internal bool TruncationCounted;
        /// <summary>
        /// Omitted from the JSON unless true, so only truncated critical lines carry the flag.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool dataTruncated { get; init; }
    }

    private readonly Channel<Entry> _entries;
    /// <summary>
    /// Keyed by critical kind from CriticalKey or ControlKey; read and changed only under _gate.
    /// </summary>
    private readonly Dictionary<string, RetainedEntries> _retained = new(StringComparer.Ordinal);
    /// <summary>
    /// Changed with Interlocked because producer threads and the writer task both call DropRaw.
    /// </summary>
    private long _rawDropped;
    /// <summary>
    /// Submitted is counted under _gate and Written by the single writer task; their difference
    /// becomes criticalRecordsDropped and, when nonzero, marks the audit incomplete.
    /// </summary>
    private long _criticalSubmitted;
    private long _criticalWritten;
    private long _criticalTruncated;
    private readonly Task _writerTask;
    private readonly object _gate = new();
    private int _sequence;
    private bool _disposed;
    private readonly CC3DMotionWriteAudit? _motionWrites;
    /// <summary>
    /// Volatile because any thread may set it; once true it is never cleared.
    /// </summary>
    private volatile bool _incomplete;
    /// <summary>
    /// Set only by the writer task when the raw budget is used up and never cleared; producers read
    /// it so they can drop non-critical records before they are queued.
    /// </summary>
    private volatile bool _full;
    internal string FilePath { get; }
    internal bool Incomplete => _incomplete;

    /// <summary>
    /// The environment variable overrides the location; otherwise files go under
    /// LocalApplicationData in SOLROVIA\Diagnostics\Marking.
    /// </summary>
    internal static string DefaultDirectory => ResolveDirectory(
        Environment.GetEnvironmentVariable("SOLROVIA_CC3D_AUDIT_DIRECTORY"),
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));

    /// <summary>
    /// A null, empty or whitespace-only setting counts as unset.
    /// </summary>
    internal static string ResolveDirectory(string? configuredDirectory, string localApplicationDataDirectory)
        => string.IsNullOrWhiteSpace(configuredDirectory)
            ? Path.Combine(localApplicationDataDirectory, "SOLROVIA", "Diagnostics", "Marking")
            : configuredDirectory;

    internal static void InitializeSession(bool hardwareDisabled, bool sandbox)
    {
        try
        {
            string directory;
            // Sandbox sessions use the sandbox root if it is set, otherwise a temp folder named
            // after the process id, so concurrent processes stay apart.
            if (sandbox)
            {
                string root = Environment.GetEnvironmentVariable("TELVIBEX_SANDBOX_ROOT")
                    ?? Path.Combine(Path.GetTempPath(), "SOLROVIA-Diagnostics", Environment.ProcessId.ToString());
                directory = Path.Combine(root, "Diagnostics");
            }
            else
            {
                directory = DefaultDirectory;
            }
            Directory.CreateDirectory(directory);
            // Points the pipeline timing log at a session file in the chosen directory only when
            // that log is not already enabled, so an existing setting is kept.
            if (!MarkPipelineTimingLog.IsEnabled)
            {
                Environment.SetEnvironmentVariable("TELVIBEX_MARK_PIPELINE_LOG",
                    Path.Combine(directory, $"session-{DateTime.Now:yyyyMMdd-HHmmssfff}-{Environment.ProcessId}.jsonl"));
            }
            MarkPipelineTimingLog.Write("session", "Started", "SOLROVIA.Diagnostics", null, null,
                new Dictionary<string, object?>
                {
                    ["version"] = typeof(CC3DMarkingAudit).Assembly.GetName().Version?.ToString(),
                    ["processBitness"] = IntPtr.Size * 8,
                    ["hardwareDisabled"] = hardwareDisabled,
                    ["sandbox"] = sandbox,
                    ["preflightOnly"] = MarkPipelineTimingLog.IsPreflightOnly,
                    ["hardwareDarkRun"] = MarkPipelineTimingLog.IsHardwareDarkRun,
                    ["protocol"] = "CC3D EP2 OUT / EP6 IN"
                });
        }
        catch
        {
            // Diagnostics are best effort and cannot change hardware behavior.
        }
    }

    internal static CC3DMarkingAudit? TryCreate(CC3DExecutionRequest request)
    {
        // The raw budget is 256 MiB during a hardware dark run and 16 MiB otherwise. A constructor
        // failure is logged and gives null, so the operation can run without an audit.
        try { return new CC3DMarkingAudit(DefaultDirectory, request, MarkPipelineTimingLog.IsHardwareDarkRun ? 256L * 1024 * 1024 : 16L * 1024 * 1024); }
        catch (Exception exception)
        {
            HardwareRuntimeLog.Write("CC3D.Diagnostics.Unavailable", exception: exception);
            return null;
        }
    }

    private CC3DMarkingAudit(string directory, string category, long maximumBytes,
        Task? writerStart = null)
    {
        Directory.CreateDirectory(directory);
        // The GUID suffix, together with FileMode.CreateNew, keeps two audits created in the same
        // millisecond by one process from sharing a file.
        FilePath = Path.Combine(Path.GetFullPath(directory),
            $"{category}-{DateTime.Now:yyyyMMdd-HHmmssfff}-{Environment.ProcessId}-{Guid.NewGuid():N}.jsonl");
        // FileShare.Read lets other processes read the file while it grows, and AutoFlush pushes
        // each line to the file as it is written.
        StreamWriter writer = new(new FileStream(FilePath, FileMode.CreateNew,
            FileAccess.Write, FileShare.Read), new UTF8Encoding(false)) { AutoFlush = true };
        // One reader (the writer task) and many producers. WriteCore uses only TryWrite, so the
        // Wait mode never blocks a caller; a full queue makes TryWrite return false.
        _entries = Channel.CreateBounded<Entry>(new BoundedChannelOptions(QueueCapacity)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.Wait
        });
        _writerTask = Task.Run(async () =>
        {
            long additionalBytes = 0;
            long criticalBytes = 0;
            try
            {
                try
                {
                    // An optional start task delays draining; until it completes, entries pile up
                    // to QueueCapacity and later non-critical submissions are counted as dropped.
                    if (writerStart is not null) await writerStart.ConfigureAwait(false);
                    await foreach (Entry entry in _entries.Reader.ReadAllAsync().ConfigureAwait(false))
                    {
                        // Once the raw budget is gone, non-critical entries already queued are
                        // dropped without being serialized.
                        if (!entry.Critical && _full)
                        {
                            DropRaw();
                            continue;
                        }
                        string json = SerializeEntry(entry);
                        // The extra two bytes allow for the line ending. For example, a 300-byte
                        // JSON line counts as 302 against its budget.
                        int length = Encoding.UTF8.GetByteCount(json) + 2;
                        if (entry.Critical)
                        {
                            // An over-budget critical entry is skipped without being counted as
                            // dropped; if it is its kind's first or latest entry, the closing pass
                            // writes it.
                            if (criticalBytes + length > CriticalStreamingBytes) continue;
                        }
                        else if (additionalBytes + length > maximumBytes)
                        {
                            // The first non-critical entry that would exceed maximumBytes sets
                            // _full, so every later raw record is dropped even if a smaller one
                            // would still fit.
                            _full = true;
                            DropRaw();
                            continue;
                        }
                        await writer.WriteLineAsync(json).ConfigureAwait(false);
                        entry.Written = true;
                        if (entry.Critical) { criticalBytes += length; _criticalWritten++; }
                        else additionalBytes += length;
                    }
                    // Critical entries that did not fit the streaming budget are appended from
                    // the retained first and latest copies per kind, in sequence order.
                    Entry[] unwritten;
                    // Distinct collapses First and Last when a kind was seen only once; sorting by
                    // sequence restores submission order across kinds.
                    lock (_gate) unwritten = _retained.Values.SelectMany(pair => new[] { pair.First, pair.Last })
                        .Distinct().OrderBy(entry => entry.sequence).ToArray();
                    foreach (Entry entry in unwritten)
                    {
                        if (entry.Written) continue;
                        string json = SerializeEntry(entry);
                        await writer.WriteLineAsync(json).ConfigureAwait(false);
                        // Entries appended here add to criticalBytes but are not limited by
                        // CriticalStreamingBytes.
                        criticalBytes += Encoding.UTF8.GetByteCount(json) + 2;
                        entry.Written = true; _criticalWritten++;
                    }
                    // A critical entry is missing when it was skipped by the streaming budget or
                    // by a full queue and was neither its kind's first nor latest entry.
                    long criticalMissing = _criticalSubmitted - _criticalWritten;
                    if (criticalMissing != 0) _incomplete = true;
                    await writer.WriteLineAsync(JsonSerializer.Serialize(new
                    {
                        timestamp = DateTimeOffset.Now,
                        phase = "audit_closed",
                        incomplete = Incomplete,
                        rawBudgetBytes = maximumBytes,
                        rawBytesWritten = additionalBytes,
                        criticalBytesWritten = criticalBytes,
                        maximumAdditionalBytes = MaximumAdditionalBytes,
                        rawRecordsDropped = _rawDropped,
                        criticalRecordsDropped = criticalMissing,
                        criticalRecordsTruncated = _criticalTruncated,
                        criticalRetention = "first_and_latest_per_kind; use_sequence_for_order"
                    })).ConfigureAwait(false);
                }
                catch { _incomplete = true; }
            }
            finally
            {
                // The writer is disposed even if writing failed, closing the file handle; a
                // failure there also marks the audit incomplete.
                try { writer.Dispose(); } catch { _incomplete = true; }
            }
        });
    }

    /// <summary>
    /// Holds the earliest entry of a kind, which never changes, and the latest one, which each new
    /// entry of that kind replaces.
    /// </summary>
    private sealed class RetainedEntries
    {
        internal Entry First;
        internal Entry Last;
        internal RetainedEntries(Entry entry) { First = Last = entry; }
    }

    /// <summary>
    /// Maps a phase to its critical kind. The listed phases are their own kinds. Any other phase
    /// containing "cleanup" maps to other_cleanup, checked before the error rule, so
    /// "list_cleanup_failed" becomes other_cleanup. Any remaining phase with an exception or ending
    /// in "_failed" maps to other_error, and null means non-critical.
    /// </summary>
    private static string? CriticalKey(string phase, Exception? error) => phase switch
    {
        "operation_begin" or "operation_completed" or "operation_failed" or
        "test_laser_begin" or "motion_write_summary" or "incremental_compilation_completed" or
        "list_session_begin" or "before_first_start" or
        "stop_origin_failed" or "transport_disposed" or "runtime_authorized" or
        "binary_start_coverage" or "stop_origin_confirmed" or "list_execution_start_observed" or
        "test_laser_continuous_started" or "galvo_scan_enable_api_completed" or
        "between_submission_origin_begin" or "test_laser_end" or "test_laser_failed" or
        "test_laser_analog_hold_started" or "between_submission_origin_completed" or
        "calibration_focus_list_origin_bound" or
        "between_submission_origin_failed" or "owned_safety_cleanup_failed" or
        "completion_origin_confirmed" or "stop_origin_policy_failed" or
        "completion_origin_failed" or "hardware_dark_run_enforced" or "first_pulse_suppression_write_completed" or
        "pre_start_state_checked" => phase,
        _ when phase?.Contains("cleanup", StringComparison.Ordinal) == true => "other_cleanup",
        _ when error is not null || phase?.EndsWith("_failed", StringComparison.Ordinal) == true => "other_error",
        _ => null
    };

    private void DropRaw(long count = 1)
    {
        Interlocked.Add(ref _rawDropped, count);
        // Any dropped raw record makes the audit incomplete.
        _incomplete = true;
    }

    private string SerializeEntry(Entry entry)
    {
        string json = JsonSerializer.Serialize(entry, JsonOptions);
        // Non-critical entries are never truncated here; the raw budget alone limits them.
        if (!entry.Critical || Encoding.UTF8.GetByteCount(json) + 2 <= MaximumCriticalEntryBytes)
            return json;
        _incomplete = true;
        if (!entry.TruncationCounted)
        {
            entry.TruncationCounted = true;
            _criticalTruncated++;
        }
        // The truncated copy drops data and caps phase at 128 characters and the error texts at
        // 1024, keeping the sequence and timestamps so the line can still be ordered.
        return JsonSerializer.Serialize(entry with
        {
            phase = Limit(entry.phase, 128),
            data = null,
            dataTruncated = true,
            error = Limit(entry.error, 1024),
            listCleanup = entry.listCleanup is null ? null : new CC3DListFailureEvidence(
                entry.listCleanup.WireUncertain,
                Limit(entry.listCleanup.CleanupFailure, 1024))
        }, JsonOptions);
    }

    /// <summary>
    /// Cuts by UTF-16 characters, not bytes; a 1500-character error keeps its first 1024
    /// characters.
    /// </summary>
    private static string? Limit(string? text, int length)
        => text is null || text.Length <= length ? text : text[..length];

    /// <summary>
    /// Names control frames so they become critical entries kept per kind. For example, opcode 0x7A
    /// with stage "ep2_write_requested" gives "frame_start_requested", and with transfer set and
    /// stage "read_completed" gives "usb_start_read_completed". An unlisted opcode or stage gives
    /// null.
    /// </summary>
    private static string? ControlKey(byte opcode, string stage, bool transfer)
    {
        string control = opcode switch
        {
            0x7A or 0x86 => "start",
            0xE5 => "abort",
            0x61 => "scan",
            0x9F => "detail",
            _ => string.Empty
        };
        if (control.Length == 0) return null;
        string role = transfer ? stage switch
        {
            "write_started" or "write_completed" or "read_posted" or "read_completed" => stage,
            _ => string.Empty
        } : stage switch
        {
            "ep2_write_requested" or "exchange_requested" or "transaction_requested" => "requested",
            "ep2_write_api_completed" => "completed",
            "exchange_response" or "ep6_read_response" or "transaction_response" => "response",
            _ => string.Empty
        };
        return role.Length == 0 ? null : $"{(transfer ? "usb" : "frame")}_{control}_{role}";
    }

    /// <summary>
    /// A failure after construction, including while the begin record is being built, disposes the
    /// partly built audit so its writer task finishes and the file is closed.
    /// </summary>
    internal static CC3DMarkingAudit? TryCreateTestLaser(CC3DTestLaserRequest request)
    {
        CC3DMarkingAudit? audit = null;
        try
        {
            audit = new(DefaultDirectory, "TestLaser", 16 * 1024 * 1024);
            audit.Write("test_laser_begin", new
            {
                request.OperationId,
                request.DevicePath,
                request.FrequencyKhz,
                request.PowerPercent,
                request.DurationMilliseconds,
                request.Continuous,
                request.PulseWidthMicroseconds,
                request.FiberPrrContinuous,
                request.AnalogOnly,
                effectivePeriodUs = request.Validate().Item1,
                effectivePrrHighUs = request.Validate().Item2,
                request.UsesFiberSignalSequence,
                request.FiberMoOpenDelayMilliseconds,
                request.FiberPowerLatchMicroseconds,
                maximumFiberDwellTicks = request.UsesFiberSignalSequence ? 0xFFFF_FFFFu : (uint?)null,
                protocolMvid = typeof(CC3DMarkingAudit).Module.ModuleVersionId,
                hardwareDarkRun = request.DarkVerification || MarkPipelineTimingLog.IsHardwareDarkRun,
                targetDa1Volts = request.AnalogPowerOutput?.Voltage(2, request.PowerPercent),
                targetDa2Volts = request.AnalogPowerOutput?.Voltage(3, request.PowerPercent),
                targetDa1Code = request.AnalogPowerOutput?.Code(2, request.PowerPercent),
                targetDa2Code = request.AnalogPowerOutput?.Code(3, request.PowerPercent),
                physicalVoltageVerified = false,
                opticalEmissionVerified = false
            });
            return audit;
        }
        catch (Exception exception)
        {
            audit?.Dispose();
            HardwareRuntimeLog.Write("CC3D.TestLaser.DiagnosticsUnavailable", exception: exception);
            return null;
        }
    }

    /// <summary>
    /// Uses a 1 MiB raw budget and records the origin and correction identity that the return move
    /// will use.
    /// </summary>
    internal static CC3DMarkingAudit? TryCreateOriginReturn(
        string devicePath, CC3DEncodedPosition origin, string correctionSourceSha256,
        uint firmwareVersion, string sourceAuditPath)
    {
        try
        {
            CC3DMarkingAudit audit = new(DefaultDirectory, "OriginReturn", 1024 * 1024);
            audit.Write("between_submission_origin_begin", new
            {
                devicePath,
                origin,
                correctionSourceSha256,
                firmwareVersion,
                sourceAuditPath,
                protocolMvid = typeof(CC3DMarkingAudit).Module.ModuleVersionId,
                listReplay = false,
                laserOutputEnabled = false,
                physicalMotionVerified = false,
                opticalEmissionVerified = false
            });
            return audit;
        }
        catch (Exception exception)
        {
            HardwareRuntimeLog.Write("CC3D.OriginReturn.DiagnosticsUnavailable", exception: exception);
            return null;
        }
    }

    /// <summary>
    /// Category is the request mode, so files are named after it. Raw budget defaults to 16 MiB.
    /// </summary>
    internal CC3DMarkingAudit(string directory, CC3DExecutionRequest request,
        long maximumBytes = 16 * 1024 * 1024, Task? writerStart = null) : this(
        directory, request.Mode.ToString(), maximumBytes, writerStart)
    {
        // Motion writes are tracked against the compiled trace only when no incremental binary
        // stream is used; otherwise the count and hash come later through BindStreamCompilation. A
        // failure leaves _motionWrites null and marks the audit incomplete.
        try { _motionWrites = new CC3DMotionWriteAudit(request.Trace.RuntimeBinaryStream is null ? request.Trace : null); }
        catch { _incomplete = true; }
        Write("operation_begin", new
        {
            protocol = "CC3D",
            version = typeof(CC3DMarkingAudit).Assembly.GetName().Version?.ToString(),
            processId = Environment.ProcessId,
            bitness = IntPtr.Size * 8,
            mode = request.Mode.ToString(),
            request.DevicePath,
            request.ExpectedFirmwareVersion,
            request.LaserModeFlags,
            request.FirstPulseSuppressionMicroseconds,
            request.WaitForTrigger,
            request.StartInput,
            request.StopInput,
            request.IoGateFlags,
            request.TriggerTimeoutMilliseconds,
            request.CompletionTimeoutMilliseconds,
            incrementalBinary = request.Trace?.RuntimeBinaryStream is not null,
            statements = request.Trace?.RuntimeBinaryStream is not null ? null : request.Trace?.Summary?.StatementCount,
            records = request.Trace?.RuntimeBinaryStream is not null ? null : request.Trace?.Summary?.ListRecordCount,
            orderedFrameSha256 = request.Trace?.OrderedFrameSha256,
            configuredFieldMm = request.Trace?.FieldSizeMm,
            sourceBounds = request.Trace?.Summary?.Bounds,
            correctionFrames = request.DeviceCorrectionGridPlan?.Frames?.Count,
            correctionSourceSha256 = request.DeviceCorrectionGridPlan?.SourceSha256,
            correctionNormalizedCrc32 = request.DeviceCorrectionGridPlan?.NormalizedCrc32,
            identityCorrection = request.DeviceCorrectionGridPlan?.SourceSha256 ==
                Mm3dCorGrid.Identity.SourceSha256,
            physicalMotionVerified = false,
            opticalEmissionVerified = false
        });
    }

    /// <summary>
    /// Call once incremental compilation finishes, so completed motion frames are checked against
    /// the bound count and hash; the summary is logged as a critical record.
    /// </summary>
    internal void BindStreamCompilation(int motionCount, string motionHash,
        CC3DProtocolTraceDocument completed)
    {
        _motionWrites?.BindCompilation(motionCount, motionHash);
        Write("incremental_compilation_completed", new
        {
            completed.Summary,
            completed.OrderedFrameSha256,
            motionCount,
            motionHash
        });
    }

    /// <summary>
    /// Returns hex text only for frames that match known shapes, or null so callers mark the frame
    /// redacted. The first four checks accept fixed forms by first byte. The loop walks
    /// concatenated frames where the second byte is the frame length and odd lengths are padded to
    /// even. For example, 9A 04 00 02 passes because its length is 4, its third byte is 0 and its
    /// fourth is at most 4.
    /// </summary>
    internal static string? SafeHex(byte[]? bytes)
    {
        if (bytes is null || bytes.Length < 2) return null;
        if (bytes[0] == 0x6B)
            return bytes.Length is 2 or 4 ? Convert.ToHexString(bytes) : null;
        if (bytes[0] == 0xA1)
            return bytes.Length is 2 or 8 && bytes[1] == bytes.Length ? Convert.ToHexString(bytes) : null;
        if (bytes[0] == 0x74)
            return bytes.Length is 2 or 42 && bytes[1] == bytes.Length ? Convert.ToHexString(bytes) : null;
        if (bytes[0] == 0xEE)
            return bytes.AsSpan().SequenceEqual(new byte[] { 0xEE, 0x04, 0x00, 0x00 }) ? "EE040000" : null;
        for (int cursor = 0; cursor < bytes.Length;)
        {
            if (cursor + 2 > bytes.Length) return null;
            byte opcode = bytes[cursor]; int length = bytes[cursor + 1];
            // Opcodes defined in CC3DOpcode or in this extra list are accepted; anything else
            // makes the whole buffer unrenderable.
            bool knownOpcode = Enum.IsDefined((CC3DOpcode)opcode) || opcode is
                0x06 or 0x40 or 0x42 or 0x87 or 0x9A or 0xA5 or 0xE0 or 0xE1;
            int cutPowerLength = opcode is 0x40 or 0x42 ? 16 : 0;
            if (!knownOpcode || length < 2 || cursor + length > bytes.Length ||
                (cutPowerLength != 0 && length != cutPowerLength)) return null;
            if (opcode == 0x6B && length is not (2 or 4)) return null;
            if (opcode == 0x06 && (length != 4 || bytes[cursor + 2] != 0 || bytes[cursor + 3] != 0))
                return null;
            if (opcode == 0x72 && !IsSafePolygonOrGridFrame(bytes, cursor, length))
                return null;
            if (opcode == 0x9A && (length != 4 || bytes[cursor + 2] != 0 || bytes[cursor + 3] > 4))
                return null;
            if (opcode == 0xA5 && (length != 6 || bytes[cursor + 2] != 0 ||
                    bytes[cursor + 3] != 0 || bytes[cursor + 4] != 0 || bytes[cursor + 5] > 3))
                return null;
            // Odd-length frames occupy one padding byte, so a 5-byte frame moves the cursor by 6.
            cursor += length + (length & 1);
            if (cursor > bytes.Length) return null;
        }
        // Only the first 1024 bytes are rendered; Frame reports the rest through its truncated
        // flag.
        return Convert.ToHexString(bytes.AsSpan(0, Math.Min(bytes.Length, 1024)));
    }

    /// <summary>
    /// Bounds were checked by SafeHex, so reads stay inside the frame. Accepts a 6-byte form, or a
    /// 0x4E-tagged form with command 0x42, 0x43 or 0x44. For 0x44 the big-endian count in bytes 6
    /// and 7 must be 1 to 40 and fix the length: a count of 2 requires 12 + 2 * 6 = 24 bytes.
    /// </summary>
    private static bool IsSafePolygonOrGridFrame(byte[] bytes, int offset, int length)
    {
        if (length == 6 && bytes[offset + 4] == 0 && bytes[offset + 5] <= 3) return true;
        if (length < 4 || bytes[offset + 2] != 0x4E) return false; // N
        byte command = bytes[offset + 3];
        if (command is not (0x42 or 0x43 or 0x44)) return false;
        if (length == 10) return true;
        if (command == 0x42) return length == 14;
        if (command != 0x44 || length < 18) return false;
        int count = (bytes[offset + 6] << 8) | bytes[offset + 7];
        return count is >= 1 and <= 40 && length == 12 + count * 6;
    }

    internal void Frame(string phase, byte[]? bytes, string? transaction = null)
    {
        try
        {
            // Control frames get a key and so are recorded as critical even after the raw budget
            // is exhausted.
            string? control = bytes is { Length: > 0 } ? ControlKey(bytes[0], phase, false) : null;
            if (_full && control is null) { DropRaw(); return; }
            string? safe = SafeHex(bytes);
            WriteCore(phase, new
            {
                transaction,
                opcode = bytes is { Length: > 0 } ? $"0x{bytes[0]:X2}" : null,
                length = bytes?.Length,
                frame = safe,
                redacted = safe is null,
                truncated = safe is not null && bytes!.Length > 1024
            }, null, control);
        }
        catch { _incomplete = true; }
    }

    internal void CompletedWrite(byte[]? bytes, string transaction)
    {
        try
        {
            // An unrenderable write also invalidates motion tracking, because its frames cannot be
            // attributed.
            if (SafeHex(bytes) is null) { _motionWrites?.Invalidate(); _incomplete = true; return; }
            // Parse the exact wire frames. A configuration header coincidentally containing
            // byte 0x6B must never terminate the subsequent stroke transaction.
            for (int cursor = 0; cursor < bytes!.Length;)
            {
                byte opcode = bytes[cursor]; int length = bytes[cursor + 1];
                // A 0x6B frame of length 0 ends the parse; the remaining bytes are not passed on
                // as motion frames.
                if (opcode == 0x6B && length == 0) break;
                int aligned = length + (length & 1);
                _motionWrites?.CompletedFrame(bytes.AsSpan(cursor, aligned));
                cursor += aligned;
            }
            // Large writes are split into 1024-byte chunk records that share the hash of the whole
            // buffer, so a reader can join them and check the result.
            if (bytes.Length > 1024)
            {
                // Drops are counted in chunks: a 2500-byte write that finds the budget already
                // full counts (2500 + 1023) / 1024 = 3 dropped records.
                if (_full) { DropRaw((bytes.Length + 1023L) / 1024L); return; }
                string sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
                for (int cursor = 0; cursor < bytes.Length; cursor += 1024)
                {
                    // If the budget fills partway, the chunks not yet written are counted; at
                    // offset 1024 of 2500 bytes that is 2.
                    if (_full) { DropRaw((bytes.Length - cursor + 1023L) / 1024L); break; }
                    int length = Math.Min(1024, bytes.Length - cursor);
                    Write("ep2_write_completed_chunk", new
                    {
                        transaction,
                        totalLength = bytes.Length,
                        offset = cursor,
                        length,
                        sha256 = sha,
                        frame = Convert.ToHexString(bytes.AsSpan(cursor, length))
                    });
                }
            }
        }
        catch { _motionWrites?.Invalidate(); _incomplete = true; }
    }

    internal void Transfer(CC3DUsbTransferEvidence evidence)
    {
        try
        {
            // Every failed transfer shares one critical kind, so only the first and latest
            // failures are kept.
            string? control = string.IsNullOrEmpty(evidence.Error) ? ControlKey(evidence.Opcode, evidence.Phase, true) : "usb_transfer_error";
            if (_full && control is null) { DropRaw(); return; }
            WriteCore("usb_transfer", new
            {
                evidence.Transaction,
                evidence.Phase,
                endpoint = $"0x{evidence.Endpoint:X2}",
                opcode = $"0x{evidence.Opcode:X2}",
                evidence.RequestedBytes,
                evidence.CompletedBytes,
                evidence.WriteCompleted,
                evidence.ElapsedMilliseconds,
                frame = SafeHex(evidence.Bytes),
                error = evidence.Error
            }, null, control);
        }
        catch { _incomplete = true; }
    }

    /// <summary>ex is the exception under the name some callers give it; error wins when both are set.</summary>
    internal void Write(string phase, object? data = null, Exception? error = null, Exception? ex = null)
    {
        // Critical status is decided from the phase name and the exception, with no
        // caller-supplied key.
        error ??= ex;
        WriteCore(phase, data, error, CriticalKey(phase, error));
    }

    private void WriteCore(string phase, object? data, Exception? error, string? criticalKey)
    {
        try
        {
            // Numbering and queueing happen under one lock, so sequence numbers follow queue
            // order.
            lock (_gate)
            {
                // Records after Dispose are ignored without marking the audit incomplete.
                if (_disposed) return;
                if (_full && criticalKey is null) { DropRaw(); return; }
                Entry entry = new(DateTimeOffset.Now, Stopwatch.GetTimestamp(),
                    Stopwatch.Frequency, ++_sequence, phase, data,
                    Limit(error?.ToString(), 8192), CC3DListSession.FailureEvidence(error))
                { Critical = criticalKey is not null };
                if (entry.Critical)
                {
                    _criticalSubmitted++;
                    // The first entry of a kind stays kept; each later entry of that kind replaces
                    // Last.
                    if (_retained.TryGetValue(criticalKey!, out RetainedEntries? pair)) pair.Last = entry;
                    else if (_retained.Count < MaximumCriticalKinds)
                        _retained.Add(criticalKey!, new RetainedEntries(entry));
                    else _incomplete = true;
                }
                // A critical entry rejected by a full queue is not counted here; it reaches the
                // file only if it is still its kind's first or latest entry when the audit closes.
                if (_entries.Writer.TryWrite(entry) is false && !entry.Critical) DropRaw();
            }
        }
        catch { _incomplete = true; }
    }

    /// <summary>
    /// The motion summary is queued before the channel completes. Monitor locks are re-entrant, so
    /// Write can take _gate again here, and _disposed is still false at that point. The writer gets
    /// two seconds to drain; if it takes longer, the audit is marked incomplete and the task is
    /// left running.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            try
            {
                if (_motionWrites is not null) Write("motion_write_summary", _motionWrites.Snapshot());
            }
            catch { _incomplete = true; }
            finally { _motionWrites?.Dispose(); }
            _disposed = true;
            _entries.Writer.TryComplete();
        }
        try { if (!_writerTask.Wait(TimeSpan.FromSeconds(2))) _incomplete = true; }
        catch { _incomplete = true; }
    }
}
