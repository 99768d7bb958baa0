/*
 * Writes a memory trace for one operation as a JSON-lines file, one object per checkpoint. Begin
 * opens a Session for the outermost operation and stores it in an AsyncLocal, so later Step,
 * Failure and Budget calls in that async flow append to the same file. Nested Begin calls only add
 * begin and end markers to that file. Each record captures process, GC and, for some stages,
 * address-space figures under the session lock. Disposing the outermost session writes the end
 * record, closes the file and clears the AsyncLocal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace TELVIBEX.Core.Auxiliary;

public static class SurfaceMemoryTrace
{
    /// <summary>
    /// AsyncLocal lets the session flow into awaited continuations and child tasks of the caller,
    /// while separate flows each keep their own trace.
    /// </summary>
    private static readonly AsyncLocal<Session?> Current = new();
    /// <summary>
    /// A Nested with a null operation writes nothing on Dispose, so callers can always dispose
    /// whatever Begin returns.
    /// </summary>
    private static readonly IDisposable Noop = new Nested(null);

    public static bool IsActive => Current.Value is not null;

    /// <summary>
    /// The internal overload takes a different address-space capture function; this public overload
    /// uses the default one.
    /// </summary>
    public static IDisposable Begin(string operation, string? detail = null) =>
        Begin(operation, detail, SurfaceMeshMemoryBudget.CaptureCurrent);

    internal static IDisposable Begin(
        string operation,
        string? detail,
        Func<SurfaceMeshMemoryBudget.Snapshot> captureAddressSpace)
    {
        // Inside an active session no new file is opened. For example, Begin("mesh") inside
        // Begin("import") writes mesh.begin now and mesh.end on Dispose, both into the import
        // trace.
        if (Current.Value is not null)
        {
            Step(operation + ".begin", detail);
            return new Nested(operation);
        }

        try
        {
            var directory = Environment.GetEnvironmentVariable("SOLROVIA_SURFACE_MEMORY_LOG_DIRECTORY");
            if (string.IsNullOrWhiteSpace(directory))
            {
                // Without an explicit log directory, the trace goes under the sandbox root, or
                // LocalApplicationData\TELVIBEX when that is unset.
                var root = Environment.GetEnvironmentVariable("TELVIBEX_SANDBOX_ROOT");
                var runtimeRoot = string.IsNullOrWhiteSpace(root)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TELVIBEX")
                    : root;
                directory = Path.Combine(runtimeRoot, "logs", "surface-memory");
            }

            Directory.CreateDirectory(directory);
            // The UTC time to the millisecond, the process id and a fresh GUID keep names distinct
            // even for sessions started in the same millisecond.
            var path = Path.Combine(
                directory,
                $"surface-{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Environment.ProcessId}-{Guid.NewGuid():N}.jsonl");
            var activeSession = new Session(path, operation, captureAddressSpace);
            // This must be set before the Step below, or the operation.begin record would find no
            // session and be dropped.
            Current.Value = activeSession;
            Step("operation.begin", detail);
            return activeSession;
        }
        catch
        {
            // Diagnostics must never change the operation under test.
            return Noop;
        }
    }

    /// <summary>
    /// Does nothing when no session is active in this flow.
    /// </summary>
    public static void Step(string stage, string? detail = null) => Current.Value?.Write(stage, detail, null, null);

    /// <summary>
    /// Passing the exception forces an address-space snapshot and exempts the record from the
    /// 10000-record limit.
    /// </summary>
    public static void Failure(string stage, Exception error) => Current.Value?.Write(stage, null, error, null);

    internal static void Budget(string stage, SurfaceMeshMemoryBudget.Decision decision)
    {
        try
        {
            var session = Current.Value;
            if (session is null)
            {
                return;
            }

            // Allowed decisions are thinned to one per stage every 500 ms. Rejections are always
            // written.
            if (decision.Allowed && !session.ShouldSampleBudget(stage))
            {
                return;
            }

            session.Write("budget." + stage, null, null, decision);
        }
        catch
        {
            // Diagnostics must never alter the allocation decision.
        }
    }

    /// <summary>
    /// Returned for nested Begin calls. On Dispose it adds "&lt;operation&gt;.end" to whichever
    /// session is then current.
    /// </summary>
    private sealed class Nested(string? operation) : IDisposable
    {
        public void Dispose()
        {
            if (operation is not null) Step(operation + ".end");
        }
    }

    private sealed class Session : IDisposable
    {
        private readonly StreamWriter _writer;
        private readonly string _operation;
        private readonly Func<SurfaceMeshMemoryBudget.Snapshot> _captureAddressSpace;
        private readonly Stopwatch _watch = Stopwatch.StartNew();
        private readonly object _sync = new();
        /// <summary>
        /// Maps each budget stage to the stopwatch milliseconds of its last written sample.
        /// </summary>
        private readonly Dictionary<string, long> _budgets = new();
        private long? _previousPrivate;
        private long? _initialPrivate;
        private int _sequence;
        private bool _closed;

        internal Session(string path, string operation, Func<SurfaceMeshMemoryBudget.Snapshot> captureAddressSpace)
        {
            _operation = operation;
            _captureAddressSpace = captureAddressSpace ?? throw new ArgumentNullException(nameof(captureAddressSpace));
            // CreateNew throws if the file exists. Begin's catch turns that into the no-op result.
            // FileShare.Read lets the trace be read while it is still being written.
            _writer = new StreamWriter(new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read),
                new UTF8Encoding(false))
            { AutoFlush = true };
        }

        /// <summary>
        /// The first call for a stage returns true. For example, after a sample at 1000 ms, a call
        /// at 1300 ms returns false and one at 1500 ms returns true and stores 1500.
        /// </summary>
        internal bool ShouldSampleBudget(string stage)
        {
            lock (_sync)
            {
                var now = _watch.ElapsedMilliseconds;
                if (_budgets.TryGetValue(stage, out var previous) && now - previous < 500)
                {
                    return false;
                }

                _budgets[stage] = now;
                return true;
            }
        }

        internal void Write(string stage, string? detail, Exception? error,
            SurfaceMeshMemoryBudget.Decision? decision)
        {
            lock (_sync)
            {
                // Records arriving after Dispose are dropped, which is why Dispose writes
                // operation.end before setting this flag.
                if (_closed) return;
                try
                {
                    // Bound the debug trace so logging cannot grow without limit.
                    // Failures, rejected allocation decisions and the operation-end
                    // boundary are still retained after the limit is reached.
                    if (_sequence >= 10000 && error is null && (!decision.HasValue || decision.Value.Allowed) &&
                        stage != "operation.end")
                    {
                        return;
                    }

                    var process = SurfaceProcessMemory.Capture();
                    var gc = GC.GetGCMemoryInfo();
                    // A decision that carries its own snapshot is reused rather than sampling the
                    // address space a second time.
                    var needsAddressSpace = decision?.EvaluatedAt is null;
                    SurfaceMeshMemoryBudget.Snapshot? address = decision?.EvaluatedAt;
                    var addressSource = needsAddressSpace ? "not-sampled" : "allocation-decision";
                    string? addressFailure = null;

                    if (needsAddressSpace)
                    {
                        // Reuse the allocation decision's snapshot when there is one;
                        // otherwise only operation boundaries, failures and rejections
                        // take a full address-space snapshot.
                        var boundary = stage is "operation.begin" or "operation.end";
                        // Address-space sampling is kept to boundaries, failures and rejections,
                        // which limits the cost on ordinary steps.
                        if (boundary || error is not null || decision is { Allowed: false })
                        {
                            addressSource =
                                error is not null ? "failure" :
                                decision is { Allowed: false } ? "rejection" : "operation-boundary";
                            try
                            {
                                address = _captureAddressSpace();
                            }
                            catch (Exception captureError)
                            {
                                // A capture failure is recorded as samplingError and the record is
                                // still written, with its address fields left null.
                                addressFailure = captureError.Message;
                            }
                        }
                    }

                    var privateBytes = process.PrivateBytes;
                    // The first written record sets the baseline, so both deltaFromStartBytes and
                    // deltaPrivateBytes are 0 on it.
                    _initialPrivate ??= privateBytes;
                    // sequence is incremented only for records actually built, so records skipped
                    // by the limit do not advance it. A negative LargestFreeRegionBytes is written
                    // as null.
                    var payload = new
                    {
                        schema = "SOLROVIA.SurfaceMemory/1",
                        operation = _operation,
                        sequence = ++_sequence,
                        utc = DateTime.UtcNow,
                        elapsedMs = _watch.Elapsed.TotalMilliseconds,
                        processId = Environment.ProcessId,
                        threadId = Environment.CurrentManagedThreadId,
                        processBits = IntPtr.Size * 8,
                        stage,
                        detail,
                        peakPrivateBytes = process.PeakPrivateBytes,
                        privateBytes = privateBytes,
                        deltaPrivateBytes = _previousPrivate.HasValue ? privateBytes - _previousPrivate.Value : 0L,
                        deltaFromStartBytes = privateBytes - _initialPrivate.Value,
                        workingSetBytes = process.WorkingSetBytes,
                        peakWorkingSetBytes = process.PeakWorkingSetBytes,
                        virtualBytes = address?.OccupiedAddressBytes,
                        virtualBytesSource = address?.OccupiedAddressBytes is null ? null : "VirtualQuery occupied ranges",
                        addressSnapshotSource = addressSource,
                        managedHeapEstimatedBytes = GC.GetTotalMemory(false),
                        managedHeapAtLastGcBytes = gc.HeapSizeBytes,
                        managedFragmentedAtLastGcBytes = gc.FragmentedBytes,
                        managedAllocatedTotalBytes = GC.GetTotalAllocatedBytes(false),
                        gc0 = GC.CollectionCount(0),
                        gc1 = GC.CollectionCount(1),
                        gc2 = GC.CollectionCount(2),
                        freeAddressBytes = address?.FreeAddressBytes,
                        largestFreeRegionBytes = address is { LargestFreeRegionBytes: >= 0 } ? (long?)address.Value.LargestFreeRegionBytes : null,
                        processAvailableCommitBytes = address?.AvailableCommitBytes,
                        samplingError = addressFailure,
                        budgetSnapshotPrivateBytes = decision?.EvaluatedAt?.PrivateBytes,
                        budgetSnapshotFreeAddressBytes = decision?.EvaluatedAt?.FreeAddressBytes,
                        budgetSnapshotLargestRegionBytes = decision?.EvaluatedAt?.LargestFreeRegionBytes,
                        budgetSnapshotAvailableCommitBytes = decision?.EvaluatedAt?.AvailableCommitBytes,
                        budgetAllowed = decision?.Allowed,
                        budgetReason = decision?.Reason,
                        estimatedAdditionalBytes = decision?.EstimatedAdditionalBytes,
                        largestAllocationBytes = decision?.LargestAllocationBytes,
                        errorType = error?.GetType().FullName,
                        errorMessage = error?.Message,
                        errorStack = error?.StackTrace
                    };
                    // AutoFlush sends each line to the file as soon as it is written.
                    _writer.WriteLine(JsonSerializer.Serialize(payload));
                    // Updated only after a successful write, so deltaPrivateBytes is measured
                    // against the last written record.
                    _previousPrivate = privateBytes;
                }
                catch
                {
                    // Diagnostics must never become the source of a second fault.
                }
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                if (_closed) return;
                // The lock is re-entrant, so Write can take it again here. operation.end bypasses
                // the record limit, and once 10000 records exist its detail notes that samples
                // were omitted.
                Write("operation.end", _sequence >= 10000 ? "Checkpoint limit reached; intermediate samples omitted." : null,
                    null, null);
                _closed = true;
                try { _writer.Dispose(); }
                catch { }
                // The value is cleared only when this session is still the current one in the
                // disposing flow.
                if (ReferenceEquals(Current.Value, this)) Current.Value = null;
            }
        }
    }
}
