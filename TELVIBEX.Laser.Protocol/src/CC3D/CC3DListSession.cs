/*
 * Drives one CC3D channel's LIST queue over USB for one job at a time. It checks that the board is
 * idle, selects an empty segment and uploads command frames in batches, confirming each batch by
 * reading back the write pointer. It then issues execution starts and polls status until the queue
 * drains or a fault, timeout or cancellation leads to an owned Abort. Three entry paths share one
 * ledger of counters (frames, records, submitted records, allocated slots, starts), cleared by
 * ResetLedger. RunAsync takes command lists and can hand repeated single-record jobs to the
 * complete-copy refill planner; RunBlocksAsync takes finite binary blocks;
 * RunContinuousBinaryAsync streams blocks from a background producer. A per-transport Run
 * semaphore admits one producer, a Wire semaphore serializes USB exchanges, and failures run
 * AbortOwnedAsync and record wire uncertainty without replaying data.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading.Channels;

namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>One CC3D channel's blocking LIST upload/trigger/completion ledger.</summary>
internal sealed class CC3DListSession {
    /// <summary>
    /// Semaphores shared by every session built on the same transport object: Run admits one
    /// producing job per channel, and Wire keeps one USB request/response (or callback that touches
    /// the wire) in flight at a time.
    /// </summary>
    sealed class Gates {
        internal readonly SemaphoreSlim Run = new(1, 1), Wire = new(1, 1);
    }
    /// <summary>One abort owner per CC3D LIST job; cleanup failure is remembered, not erased.</summary>
    sealed class AbortState {
        /// <summary>
        /// Set once cleanup has begun, so whichever of StopAsync or the job's catch block arrives
        /// second does not send another Abort.
        /// </summary>
        internal bool Attempted;
        /// <summary>
        /// The cleanup exception kept for the second caller, which rethrows it instead of reporting
        /// success.
        /// </summary>
        internal Exception? Failure;
    }
    /// <summary>
    /// Keyed weakly on the transport instance: sessions sharing one transport share gates, and the
    /// entry goes away with the transport.
    /// </summary>
    static readonly ConditionalWeakTable<ICC3DUsbTransport, Gates> TransportGates = new();
    /// <summary>
    /// Detailed-status snapshots captured when a fault is detected; every Fault exception carries a
    /// copy.
    /// </summary>
    readonly List<CC3DListDetailedStatus> _diagnostics = [];
    /// <summary>
    /// Malformed query responses (opcode, length, raw bytes) recorded by ExchangeCoreAsync before
    /// it rethrows.
    /// </summary>
    readonly List<CC3DListResponseFailure> _responseFailures = [];
    /// <summary>
    /// The last 64 opcodes sent, fed by RecordOpcodes and copied into failure exceptions.
    /// </summary>
    readonly Queue<byte> _recentOpcodes = new();
    /// <summary>
    /// Guards only _activeCancellation and _activeAbortState, which StopAsync reads from another
    /// thread.
    /// </summary>
    readonly object _stateGate = new();
    readonly ICC3DUsbTransport _transport;
    /// <summary>
    /// The same object as _transport seen through its prequeued interface; queries go through it,
    /// plain writes through _transport.
    /// </summary>
    readonly ICC3DPrequeuedUsbTransport _exchange;
    readonly Gates _gates;
    /// <summary>
    /// Poll delay used only by PollDelayAsync; defaults to Task.Delay.
    /// </summary>
    readonly Func<TimeSpan, CancellationToken, Task> _delay;
    CancellationTokenSource? _activeCancellation;
    AbortState? _activeAbortState;
    /// <summary>
    /// _ownsJob is set once this session has changed the queue, so cleanup knows the Abort is its
    /// to send; _abortSent blocks a second Abort and any later wait release; _wireUncertain marks a
    /// submitted transfer whose outcome is unknown.
    /// </summary>
    bool _ownsJob, _abortSent, _wireUncertain, _firstStartCallbackInvoked;
    Func<ushort, bool>? _inputSafetyCheck;
    /// <summary>
    /// _triggerPending is set after a start when WaitForTrigger is requested and cleared once
    /// status shows the trigger fired; while set, the completion clock is stopped and the
    /// starvation checks are skipped.
    /// </summary>
    bool _requireValidCorrection, _requireValidClock, _triggerPending;
    /// <summary>
    /// _recordsSubmitted counts records in segments handed to the controller (a filled segment or a
    /// committed tail); _submittedAtLastStart lets StartAsync refuse a start that would add
    /// nothing.
    /// </summary>
    long _framesWritten, _usbFramesWritten, _recordsWritten, _recordsSubmitted, _submittedAtLastStart;
    /// <summary>
    /// One fence per repeated copy: the allocated-slot count at which that copy's last record ends;
    /// ConfirmCopies dequeues fences once execution passes them.
    /// </summary>
    readonly Queue<(long SlotEnd, long Copy)> _copyFences = new();
    /// <summary>
    /// Times the job from the start of upload or execution; ConfirmCopies restarts it on progress,
    /// and StartAsync stops it while a trigger is pending.
    /// </summary>
    readonly Stopwatch _completionClock = new();
    int _starts;
    /// <summary>
    /// _allocatedSlots counts ring slots used, including tail padding added by CommitTailAsync;
    /// _consumedSlots is the highest executed-slot count seen, which must never fall.
    /// </summary>
    long _allocatedSlots, _consumedSlots, _copiesFed, _copiesCompleted;
    /// <summary>
    /// Volatile because ReleaseWaitAsync reads it from the caller's thread while the refill loop
    /// sets and clears it.
    /// </summary>
    volatile bool _copyRefillOwnsWait;
    /// <summary>
    /// _pointer mirrors the controller's write pointer and stays below _emptyCapacity;
    /// _emptyCapacity is the free count of the empty pool measured during preparation, a multiple
    /// of 10000.
    /// </summary>
    uint _pointer, _totalCapacity, _emptyCapacity;
    /// <summary>
    /// Measures the trigger wait from the most recent start; only read while _triggerPending is
    /// set.
    /// </summary>
    Stopwatch? _triggerClock;

    /// <summary>
    /// Requires a transport that also implements the prequeued exchange interface; any other
    /// transport is rejected at construction.
    /// </summary>
    internal CC3DListSession(ICC3DUsbTransport transport, Func<TimeSpan, CancellationToken, Task>? delay = null) {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _exchange = transport as ICC3DPrequeuedUsbTransport ?? throw new NotSupportedException("LIST queries require a real prequeued EP6 transport.");
        // Creates the shared gates the first time this transport is seen.
        _gates = TransportGates.GetValue(transport, _ => new Gates());
        _delay = delay ?? Task.Delay;
    }

    /// <summary>Uploads a bounded per-command job, starts execution, and waits until every command has completed.</summary>
    internal async Task<CC3DListRunResult> RunAsync(IReadOnlyList<CC3DListCommand> commands, CC3DListSessionOptions options, CancellationToken token = default) {
        // Arguments and options are validated before the Run gate is taken, so bad input never
        // blocks the channel.
        Validate(commands, options);
        var job = new CC3DListCommand[commands.Count];
        // requiredSegments counts the 10000-record segments needed if no command straddles a
        // boundary: costs 6000 then 6000 leave 4000 after the first, so the second opens segment
        // 2.
        long maximumRecords = 0, requiredSegments = 1;
        int segmentSpace = 10000;
        for (int i = 0; i < job.Length; i++) {
            job[i] = commands[i] ?? throw new ArgumentException("LIST contains a null command.", nameof(commands));
            var recordBound = job[i].MaximumRecordCost;
            // Each command's record bound must lie in 1..10000 so it can fit inside one segment.
            if (recordBound is <= 0 or > 10000)
                throw new ArgumentException("Each command must have a verified record bound of 1..10000.", nameof(commands));
            if (job[i].FrameLength > options.MaximumBatchBytes)
                throw new ArgumentException("A complete command exceeds MaximumBatchBytes.", nameof(commands));
            // Checked so a huge job throws instead of wrapping the total.
            maximumRecords = checked(maximumRecords + job[i].MaximumRecordCost);
            if (job[i].MaximumRecordCost > segmentSpace) { requiredSegments++; segmentSpace = 10000; }
            segmentSpace -= job[i].MaximumRecordCost;
        }
        // A zero timeout fails at once instead of queueing behind another producer.
        if (!await _gates.Run.WaitAsync(0, token).ConfigureAwait(false))
            throw new InvalidOperationException("This CC3D channel already has a LIST producer.");
        // The linked source lets StopAsync cancel this job without owning the caller's token.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
        var abortState = new AbortState();
        // Publish cancellation and abort ownership so StopAsync can reach this job.
        lock (_stateGate) { _activeCancellation = cancellation; _activeAbortState = abortState; }
        // The ledger is cleared only after the Run gate is held, so another job's counters are
        // never wiped mid-run.
        ResetLedger();
        _inputSafetyCheck = options.InputSafetyCheck;
        _requireValidCorrection = options.RequireValidCorrection;
        _requireValidClock = options.RequireValidClock;
        var ct = cancellation.Token;
        try {
            // PrepareAsync sets _emptyCapacity, which every check below depends on.
            await PrepareAsync(options, ct).ConfigureAwait(false);
            // A command whose bound reaches the whole pool could wrap the pointer back to where it
            // started, and the modular accepted count below would then read zero.
            foreach (var command in job)
                if (command.MaximumRecordCost >= _emptyCapacity)
                    throw Fault("An indivisible command could span the entire active ring, so its E1 acceptance cannot be verified safely.");
            // In measured finite preload, the first start waits until the measured upload rate can
            // keep ahead of the buffered movement time.
            bool measuredFinitePreload = options.UseFiniteStartCoverage && options.StreamFiniteJob && !options.RepeatCopies.HasValue && options.Mode == CC3DListMode.Automatic;
            // Single and loop modes cannot restart, so the whole job must fit the pool up front: a
            // 20000-record pool holds at most 20000 records across 2 segments.
            if (options.Mode != CC3DListMode.Automatic && (maximumRecords > _emptyCapacity || requiredSegments > _emptyCapacity / 10000))
                throw Fault("The complete single/loop job cannot fit the current active LIST pool; nothing was uploaded.");
            // The callback runs while Wire is held, so no status query interleaves with whatever
            // it sends; a failure that may have reached the device marks the wire uncertain.
            if (options.BeforeFirstRecord is not null) {
                await _gates.Wire.WaitAsync(ct).ConfigureAwait(false);
                try { await options.BeforeFirstRecord(ct).ConfigureAwait(false); }
                catch (Exception error) when (error is not CC3DHostPreStartRejectedException && !CC3DUsbRequestBoundary.WasNotSubmitted(error)) { _wireUncertain = true; throw; }
                finally { _gates.Wire.Release(); }
            }
            // When the job qualifies, the complete-copy planner takes over the rest of the run.
            if (TryGetCopyRefillGroupSize(job, options, out int copies))
                return await RunBufferedCopiesAsync(job, options, copies, ct).ConfigureAwait(false);
            bool replay = options.RepeatCopies.HasValue;
            // A finite, non-streamed job that fits the pool is uploaded whole before its first
            // start.
            bool preloadWholeJob = !replay && !options.StreamFiniteJob && maximumRecords <= _emptyCapacity && requiredSegments <= _emptyCapacity / 10000;
            // preloadBatchBytes starts at 8192 and doubles after each measured batch, up to
            // MaximumBatchBytes.
            long bufferedMovementUs = 0; double worstUploadMsPerRecord = 0; int preloadBatchBytes = 8192;
            _completionClock.Restart();
            // Upload loop: each pass snapshots status, checks faults and timeouts, then writes one
            // batch or waits for space.
            while (HasUnfedFrames(job, options, replay)) {
                // Upload timing is taken only before the first start in measured mode.
                Stopwatch? uploadClock = measuredFinitePreload && _starts == 0 ? Stopwatch.StartNew() : null;
                ct.ThrowIfCancellationRequested();
                var snapshot = await SnapshotAsync(ct).ConfigureAwait(false);
                // While a trigger is pending nothing is uploaded; the loop only polls.
                if (await WaitForPendingStartAsync(snapshot, options, ct).ConfigureAwait(false)) continue;
                CheckUninterruptedExecution(snapshot, options, true);
                ConfirmCopies(options, snapshot);
                CheckTimeout(options);
                // A zero free count means the ring is full and nothing can be written this pass.
                bool memoryFree = snapshot.FreeCount != 0;
                if (!memoryFree) {
                    // The ring filled before any start, so starting is the only way to free space;
                    // in measured mode the buffered work must first cover the remaining upload.
                    if (_starts == 0 && _recordsSubmitted > 0) {
                        // The ring filled before the first start: start execution so space frees up.
                        if (measuredFinitePreload && (_emptyCapacity <= 10000 || !CC3DBinaryFeedPlan.CoversRemaining(job, (int)_framesWritten, bufferedMovementUs, worstUploadMsPerRecord)))
                            throw Fault("The active LIST pool cannot cover continuous execution at the measured upload rate; nothing was started.");
                        await StartAsync(options, ct).ConfigureAwait(false);
                    } else await RestartIfStarvedAsync(snapshot, options, ct).ConfigureAwait(false);
                    Report(options, snapshot); await PollDelayAsync(options, ct).ConfigureAwait(false); continue;
                }
                // Records left before the next segment boundary: pointer 23500 leaves 6500.
                uint segmentFree = 10000u - _pointer % 10000u;
                // Capping at capacity minus one keeps the pointer-difference count unambiguous; a
                // full-pool advance would read as zero.
                int batchFree = (int)Math.Min(snapshot.FreeCount, Math.Min(segmentFree, _emptyCapacity - 1u));
                int batchCount = 0, batchBytes = 0, batchRecordBound = 0;
                // For replay this is the position inside the current copy; for a finite job it is
                // simply the next command.
                int copyIndex = (int)(_framesWritten % job.Length);
                // For replay, the frame count at the end of the current commit group: 3 commands,
                // CopiesPerCommit 2 and 7 frames written give (7/6 + 1) * 6 = 12.
                long commitFrameLimit = replay ? ((_framesWritten / (job.Length * (long)options.CopiesPerCommit)) + 1) * job.Length * options.CopiesPerCommit : job.Length;
                // A positive RepeatCopies caps the group at the job's last frame; zero means
                // endless repetition.
                if (replay && options.RepeatCopies > 0) commitFrameLimit = Math.Min(commitFrameLimit, (long)job.Length * options.RepeatCopies.Value);
                // Stays true only if every command in the batch costs exactly one record, which
                // makes per-copy fences exact.
                bool exactCosts = true;
                // Keep batches small during the warm start; full batches resume afterward.
                int batchByteLimit = measuredFinitePreload && _starts == 0 ? Math.Min(options.MaximumBatchBytes, preloadBatchBytes) : options.MaximumBatchBytes;
                // Keep at least one command so a conservative frame-length limit cannot deadlock on a valid command.
                batchByteLimit = Math.Max(batchByteLimit, job[copyIndex].FrameLength);
                // Greedy fill: commands are added until the record bound would exceed free space
                // or the bytes would exceed the limit.
                while (_framesWritten + batchCount < commitFrameLimit) {
                    CC3DListCommand nextCommand = job[(copyIndex + batchCount) % job.Length];
                    int frameLength = nextCommand.FrameLength;
                    if (batchRecordBound + nextCommand.MaximumRecordCost > batchFree || batchBytes + frameLength > batchByteLimit) break;
                    exactCosts &= nextCommand.MaximumRecordCost == 1;
                    batchCount++; batchBytes += frameLength; batchRecordBound += nextCommand.MaximumRecordCost;
                }
                // Nothing fits in the rest of this segment; committing the tail moves the pointer
                // to a fresh segment, but at a boundary there is nowhere to go.
                if (batchCount == 0) {
                    // Commit a partially filled segment so the next snapshot sees the freed space.
                    if (_pointer % 10_000 != 0) await CommitTailAsync(ct).ConfigureAwait(false);
                    else throw Fault("The current LIST capacity cannot accommodate the next indivisible command.");
                    continue;
                }
                // Frames are copied back to back into one buffer and sent as a single write.
                var batch = new byte[batchBytes]; int offset = 0;
                for (int i = 0; i < batchCount; i++) {
                    var command = job[(copyIndex + i) % job.Length];
                    command.CopyFrameTo(batch.AsSpan(offset));
                    offset += command.FrameLength;
                }
                uint before = _pointer;
                // The pointer is read back after the write so the accepted record count comes from
                // the device, not from the frame count.
                await WriteAsync(batch, ct).ConfigureAwait(false);
                uint after = await ReadPointerAsync(ct).ConfigureAwait(false);
                // Modular difference handles wrap: pool 20000, pointer 19990 to 10 gives 20
                // accepted.
                uint accepted = (after + _emptyCapacity - before) % _emptyCapacity;
                // Each frame takes at least one record and at most its bound, so any count outside
                // batchCount..batchRecordBound is a fault; status is read first so its diagnostics
                // are captured.
                if (accepted < batchCount || accepted > batchRecordBound) {
                    await ReadStatusAsync(ct).ConfigureAwait(false);
                    throw Fault($"LIST write pointer mismatch: {before} -> {after}, expected {batchCount}..{batchRecordBound} records. The transfer will not be replayed.");
                }
                _pointer = after;
                long frameBase = _framesWritten;
                long slotBase = _allocatedSlots;
                _framesWritten += batchCount;
                _recordsWritten += accepted;
                _allocatedSlots += accepted;
                if (uploadClock is not null) {
                    // Buffered movement time grows by each command uploaded in this measured
                    // batch.
                    for (int i = 0; i < batchCount; i++) bufferedMovementUs = checked(bufferedMovementUs + job[copyIndex + i].MovementMicroseconds);
                    // Only batches of 256 or more records set the rate, and the per-record time is
                    // scaled by max(1, 16 * records / bytes): 512 records in 4096 bytes doubles
                    // it.
                    if (accepted >= 256) worstUploadMsPerRecord = Math.Max(worstUploadMsPerRecord, uploadClock.Elapsed.TotalMilliseconds / accepted * Math.Max(1, 16.0 * accepted / batchBytes));
                    preloadBatchBytes = Math.Min(options.MaximumBatchBytes, preloadBatchBytes * 2);
                }
                // Copies whose last frame has been written are now complete in the buffer.
                long completeCopies = _framesWritten / job.Length;
                if (replay) {
                    for (long copy = _copiesFed + 1; copy <= completeCopies; copy++) {
                        // With exact costs the fence for copy c is slotBase + c * job.Length -
                        // frameBase: 4 commands, frameBase 6, slotBase 6 and copy 2 give slot 8;
                        // otherwise all slots allocated so far.
                        long structuralSlots = exactCosts ? slotBase + copy * job.Length - frameBase : _allocatedSlots;
                        _copyFences.Enqueue((structuralSlots, copy));
                    }
                }
                _copiesFed = completeCopies;
                // A pointer on a segment boundary means the controller took the full segment, so
                // everything written counts as submitted.
                if (_pointer % 10_000 == 0) _recordsSubmitted = _recordsWritten;
                bool commitEnd = _framesWritten == commitFrameLimit;
                // Before committing a group tail during execution, a modes that forbids gaps
                // confirms the controller has not already run dry.
                if (commitEnd && (options.RequireUninterruptedExecution || measuredFinitePreload) && _starts > 0 && _recordsSubmitted != _recordsWritten) {
                    var committedState = await SnapshotAsync(ct).ConfigureAwait(false);
                    CheckUninterruptedExecution(committedState, options, true);
                }
                if (commitEnd) await CommitTailAsync(ct).ConfigureAwait(false);
                // First start: either every frame is uploaded, or an automatic streamed job has
                // preloaded enough. Measured mode needs a pool above 10000, at least 512 records
                // and coverage of the rest; otherwise the pointer must sit on a segment boundary
                // with min(PreloadRecords, pool) records or slots buffered.
                if (_starts == 0 && (!HasUnfedFrames(job, options, replay) || options.Mode == CC3DListMode.Automatic && !preloadWholeJob && (measuredFinitePreload
                        ? _emptyCapacity > 10000 && _recordsWritten >= 512 && CC3DBinaryFeedPlan.CoversRemaining(job, (int)_framesWritten, bufferedMovementUs, worstUploadMsPerRecord)
                        : _pointer % 10000 == 0 && (replay ? _allocatedSlots : _recordsWritten) >= Math.Min(options.PreloadRecords, _emptyCapacity)))) {
                    await CommitTailAsync(ct).ConfigureAwait(false);
                    await StartAsync(options, ct).ConfigureAwait(false);
                } else if (_starts > 0 && options.Mode == CC3DListMode.Automatic) {
                    snapshot = await SnapshotAsync(ct).ConfigureAwait(false);
                    await RestartIfStarvedAsync(snapshot, options, ct).ConfigureAwait(false);
                }
                Report(options, snapshot);
            }
            // Drain loop: everything is uploaded, so the job only polls until completion, fault or
            // timeout.
            while (true) {
                ct.ThrowIfCancellationRequested();
                var snapshot = await SnapshotAsync(ct).ConfigureAwait(false);
                if (await WaitForPendingStartAsync(snapshot, options, ct).ConfigureAwait(false)) continue;
                // Execution counts as incomplete only while records remain in the pool.
                CheckUninterruptedExecution(snapshot, options, snapshot.FreeCount != _emptyCapacity);
                ConfirmCopies(options, snapshot);
                CheckTimeout(options);
                if (options.Mode == CC3DListMode.Automatic) await RestartIfStarvedAsync(snapshot, options, ct).ConfigureAwait(false);
                bool ack = snapshot.TaskStatus.HasFlag(CC3DSummaryStatus.MarkEnd), busy = snapshot.TaskStatus.HasFlag(CC3DSummaryStatus.MarkBusy);
                // Done when started, MarkEnd is set and MarkBusy clear, the pool is fully free and
                // no written record is left unsubmitted.
                if (options.Mode != CC3DListMode.Loop && _starts > 0 && ack && !busy && snapshot.FreeCount == _emptyCapacity && _recordsWritten == _recordsSubmitted) {
                    Report(options, snapshot);
                    return new(_framesWritten, _recordsWritten, _recordsSubmitted, _starts, true) { UsbFramesWritten = _usbFramesWritten, CompletedCopies = replay ? _copiesCompleted : 1 };
                }
                // A loop task never ends on its own, so an idle, empty loop is a fault; otherwise
                // the loop leaves only by cancellation or error.
                if (options.Mode == CC3DListMode.Loop && !busy && ack && snapshot.FreeCount == _emptyCapacity) throw Fault("The loop task ended unexpectedly; its queue cannot be resumed.");
                Report(options, snapshot);
                await PollDelayAsync(options, ct).ConfigureAwait(false);
            }
        } catch (Exception error) {
            // Captured before cleanup, so the wrapper reflects uncertainty from the job itself;
            // the Data flag below also includes cleanup.
            var originalWireUncertain = _wireUncertain;
            // A cleanup failure is attached to the original error rather than replacing it.
            try { await AbortOwnedAsync(abortState).ConfigureAwait(false); }
            catch (Exception abortError) { error.Data["CC3D.List.CleanupFailure"] = abortError; }
            error.Data["CC3D.List.WireUncertain"] = _wireUncertain;
            // Cancellation stays unwrapped so callers still see an OperationCanceledException.
            if (originalWireUncertain && error is not OperationCanceledException) {
                var uncertain = new CC3DListSessionException($"LIST USB transfer outcome is uncertain and was not replayed: {error.Message}", [.. _diagnostics], [.. _recentOpcodes], error, [.. _responseFailures], null, null);
                // The original Data entries, including the cleanup failure, are carried onto the
                // wrapper.
                foreach (DictionaryEntry entry in error.Data) uncertain.Data[entry.Key] = entry.Value;
                throw uncertain;
            }
            throw;
        } finally {
            _completionClock.Stop();
            lock (_stateGate) { _activeCancellation = null; _activeAbortState = null; }
            _ownsJob = false;
            _copyRefillOwnsWait = false;
            _gates.Run.Release();
        }
    }

    /// <summary>
    /// RepeatCopies of zero means endless, so replay always has unfed frames.
    /// </summary>
    bool HasUnfedFrames(CC3DListCommand[] job, CC3DListSessionOptions options, bool replay) =>
        replay ? options.RepeatCopies == 0 || _framesWritten < job.Length * (long)options.RepeatCopies!.Value : _framesWritten < job.Length;

    /// <summary>Uploads a finite binary job; automatic streaming jobs are handed to the continuous uploader.</summary>
    internal async Task<CC3DListRunResult> RunBlocksAsync(IAsyncEnumerable<CC3DListBinaryBlock> blocks, CC3DListSessionOptions options, bool forceDark, Func<CancellationToken, Task<int>> completeProducer, CancellationToken token = default) {
        ArgumentNullException.ThrowIfNull(blocks);
        ArgumentNullException.ThrowIfNull(completeProducer);
        // Finite automatic streaming goes to the continuous uploader, which manages its own gate
        // and ledger.
        if (options.StreamFiniteJob && options.Mode == CC3DListMode.Automatic)
            return await RunContinuousBinaryAsync(blocks, options, forceDark, completeProducer, token).ConfigureAwait(false);
        // Validate runs on a one-command list so only its option and ownership checks apply to
        // binary input.
        Validate(new CC3DListCommand[] { CC3DListProtocol.FromCompiledFrame(new byte[] { 0x4C, 0x06, 0, 0, 0, 0 }, 1) }, options);
        if (options.RepeatCopies.HasValue || options.Mode == CC3DListMode.Loop)
            throw new ArgumentException("Binary production is finite and does not use a controller loop.");
        if (!await _gates.Run.WaitAsync(0, token).ConfigureAwait(false))
            throw new InvalidOperationException("This CC3D channel already has a LIST producer.");
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
        var abortState = new AbortState();
        lock (_stateGate) { _activeCancellation = cancellation; _activeAbortState = abortState; }
        ResetLedger();
        _inputSafetyCheck = options.InputSafetyCheck;
        _requireValidCorrection = options.RequireValidCorrection;
        _requireValidClock = options.RequireValidClock;
        var ct = cancellation.Token;
        // Blocks, or the unwritten tails of blocks, that did not fit before the start; they are
        // written afterward in order.
        var pending = new List<(CC3DListBinaryBlock Block, int Offset)>();
        // completedTimeout stays 0 until the producer reports it.
        int receivedRecords = 0, completedTimeout = 0;
        try {
            await PrepareAsync(options, ct).ConfigureAwait(false);
            if (options.BeforeFirstRecord is not null) {
                await _gates.Wire.WaitAsync(ct).ConfigureAwait(false);
                try { await options.BeforeFirstRecord(ct).ConfigureAwait(false); }
                catch (Exception error) when (error is not CC3DHostPreStartRejectedException) { _wireUncertain = true; throw; }
                finally { _gates.Wire.Release(); }
            }
            _completionClock.Restart();
            // Two fixed frames go ahead of the caller's blocks; the second carries forceDark in
            // its last byte.
            await FeedAsync(new CC3DListBinaryBlock(CC3DListProtocol.Offset(0, 0).Frame, 0)).ConfigureAwait(false);
            await FeedAsync(new CC3DListBinaryBlock(new byte[] { 0x4C, 0x06, 0, 0, 0, (byte)(forceDark ? 1 : 0) }, 0)).ConfigureAwait(false);
            await foreach (var block in blocks.WithCancellation(ct).ConfigureAwait(false))
                await FeedAsync(block).ConfigureAwait(false);
            // Completion time starts being measured only once the producer has supplied a positive
            // timeout.
            completedTimeout = await completeProducer(ct).ConfigureAwait(false);
            if (completedTimeout <= 0) throw new InvalidDataException("A finite binary job requires its completion timeout.");
            // Non-automatic modes cannot be refilled after starting, so pending data means the job
            // did not fit.
            if (pending.Count > 0 && options.Mode != CC3DListMode.Automatic)
                throw Fault("The finite single-mode job exceeds the actual active LIST pool; nothing was started.");
            await CommitTailAsync(ct).ConfigureAwait(false);
            // Restarted so completion time counts from the start; StartAsync stops it again if a
            // trigger is pending.
            _completionClock.Restart();
            await StartAsync(options, ct).ConfigureAwait(false);
            if (!_triggerPending) _completionClock.Restart();
            // Pending data is drained only after the start, as execution frees space.
            foreach (var (block, start) in pending) {
                int offset = start;
                while (offset < block.ByteCount) {
                    ct.ThrowIfCancellationRequested();
                    var snapshot = await SnapshotAsync(ct).ConfigureAwait(false);
                    if (await WaitForPendingStartAsync(snapshot, options, ct).ConfigureAwait(false)) continue;
                    CheckUninterruptedExecution(snapshot, options, true);
                    CheckCompletionTimeout();
                    if (snapshot.FreeCount == 0) { await PollDelayAsync(options, ct).ConfigureAwait(false); continue; }
                    // The returned byte count advances the offset inside the current block.
                    offset += await WriteBlockBatchAsync(block, offset, snapshot.FreeCount, options, forceDark, ct).ConfigureAwait(false);
                    snapshot = await SnapshotAsync(ct).ConfigureAwait(false);
                    await RestartIfStarvedAsync(snapshot, options, ct).ConfigureAwait(false);
                    Report(options, snapshot);
                }
            }
            // A job that forbids gaps checks once more before the final tail commit.
            if (options.RequireUninterruptedExecution && _starts > 0 && _recordsSubmitted != _recordsWritten)
                CheckUninterruptedExecution(await SnapshotAsync(ct).ConfigureAwait(false), options, true);
            await CommitTailAsync(ct).ConfigureAwait(false);
            while (true) {
                ct.ThrowIfCancellationRequested();
                var snapshot = await SnapshotAsync(ct).ConfigureAwait(false);
                if (await WaitForPendingStartAsync(snapshot, options, ct).ConfigureAwait(false)) continue;
                CheckUninterruptedExecution(snapshot, options, snapshot.FreeCount != _emptyCapacity);
                CheckCompletionTimeout();
                if (options.Mode == CC3DListMode.Automatic) await RestartIfStarvedAsync(snapshot, options, ct).ConfigureAwait(false);
                // Finished when MarkEnd is set without MarkBusy, the pool is empty and all writes
                // were submitted.
                if ((snapshot.TaskStatus & (CC3DSummaryStatus.MarkEnd | CC3DSummaryStatus.MarkBusy)) == CC3DSummaryStatus.MarkEnd &&
                    snapshot.FreeCount == _emptyCapacity && _recordsWritten == _recordsSubmitted)
                    return new(_framesWritten, _recordsWritten, _recordsSubmitted, _starts, true) { UsbFramesWritten = _usbFramesWritten, CompletedCopies = 1 };
                Report(options, snapshot);
                await PollDelayAsync(options, ct).ConfigureAwait(false);
            }
        } catch (Exception error) {
            var originalWireUncertain = _wireUncertain;
            try { await AbortOwnedAsync(abortState).ConfigureAwait(false); }
            catch (Exception abortError) { error.Data["CC3D.List.CleanupFailure"] = abortError; }
            error.Data["CC3D.List.WireUncertain"] = _wireUncertain;
            if (originalWireUncertain && error is not OperationCanceledException) {
                var uncertain = new CC3DListSessionException($"Binary LIST transfer outcome is uncertain and was not replayed: {error.Message}", [.. _diagnostics], [.. _recentOpcodes], error, [.. _responseFailures], null, null);
                foreach (DictionaryEntry entry in error.Data) uncertain.Data[entry.Key] = entry.Value;
                throw uncertain;
            }
            throw;
        } finally {
            _completionClock.Stop();
            lock (_stateGate) { _activeCancellation = null; _activeAbortState = null; }
            _ownsJob = false;
            _gates.Run.Release();
        }

        // Writes what fits now; once anything is pending, later blocks queue behind it in order.
        async Task FeedAsync(CC3DListBinaryBlock block) {
            ct.ThrowIfCancellationRequested();
            receivedRecords = checked(receivedRecords + block.RecordCount);
            // The total is checked for overflow and capped at 500002 records across all blocks.
            if (receivedRecords > 500002) throw new InvalidDataException("Binary LIST exceeds the x86 job budget.");
            int offset = 0;
            if (pending.Count == 0) {
                while (offset < block.ByteCount) {
                    var snapshot = await SnapshotAsync(ct).ConfigureAwait(false);
                    CheckTimeout(options);
                    if (snapshot.FreeCount == 0) break;
                    offset += await WriteBlockBatchAsync(block, offset, snapshot.FreeCount, options, forceDark, ct).ConfigureAwait(false);
                    Report(options, snapshot);
                }
            }
            if (offset < block.ByteCount) pending.Add((block, offset));
        }

        // Applies the producer's timeout; it is called only after that timeout has been received.
        void CheckCompletionTimeout() {
            if (_completionClock.ElapsedMilliseconds > completedTimeout) throw new TimeoutException("CC3D binary LIST completion timed out.");
        }
    }

    /// <summary>
    /// Writes as many whole records of the block as fit the free space, the segment remainder and
    /// the byte limit, then requires the pointer to advance by exactly that record count.
    /// </summary>
    async Task<int> WriteBlockBatchAsync(CC3DListBinaryBlock block, int offset, uint free, CC3DListSessionOptions options, bool forceDark, CancellationToken ct) {
        uint segmentFree = 10000u - _pointer % 10000u;
        // Same capacity-minus-one cap as the command path, so a full-pool advance cannot read as
        // zero.
        int maximumRecords = checked((int)Math.Min(free, Math.Min(segmentFree, _emptyCapacity - 1u)));
        byte[] batch = block.CopyBatch(offset, maximumRecords, options.MaximumBatchBytes, forceDark, out int count);
        uint before = _pointer;
        await WriteAsync(batch, ct).ConfigureAwait(false);
        uint after = await ReadPointerAsync(ct).ConfigureAwait(false);
        if ((after + _emptyCapacity - before) % _emptyCapacity != count)
            throw Fault($"Binary LIST write pointer mismatch: {before} -> {after}, expected {count}. No replay.");
        _pointer = after;
        _framesWritten += count;
        _recordsWritten += count;
        _allocatedSlots += count;
        if (_pointer % 10000 == 0) _recordsSubmitted = _recordsWritten;
        // Returns bytes consumed, not records, because callers track their position in bytes.
        return batch.Length;
    }

    /// <summary>Uploads a finite automatic binary job while its producer is still compiling, starting once the buffered work covers the upload.</summary>
    async Task<CC3DListRunResult> RunContinuousBinaryAsync(IAsyncEnumerable<CC3DListBinaryBlock> blocks, CC3DListSessionOptions options, bool dark, Func<CancellationToken, Task<int>> completeProducer, CancellationToken token) {
        // Validate is used only for its option checks; repeats are rejected because the stream is
        // one finite job.
        Validate(new CC3DListCommand[] { CC3DListProtocol.Offset(0, 0) }, options);
        if (options.RepeatCopies.HasValue) throw new ArgumentException("Continuous binary upload requires one finite ordinary job.");
        if (!await _gates.Run.WaitAsync(0, token).ConfigureAwait(false))
            throw new InvalidOperationException("This CC3D channel already has a LIST producer.");
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
        var ct = cancellation.Token;
        var abortState = new AbortState();
        lock (_stateGate) { _activeCancellation = cancellation; _activeAbortState = abortState; }
        ResetLedger();
        _inputSafetyCheck = options.InputSafetyCheck;
        _requireValidCorrection = options.RequireValidCorrection;
        _requireValidClock = options.RequireValidClock;
        // Blocks pass from the producer task to the upload loop through this channel; the spool
        // mirrors blocks produced but not yet uploaded so coverage checks can see what lies ahead.
        var ready = Channel.CreateUnbounded<CC3DListBinaryBlock>(new UnboundedChannelOptions { SingleReader = true, SingleWriter = true });
        using SemaphoreSlim? slots = options.StartDuringCompilation ? new SemaphoreSlim(32, 32) : null;
        var spool = new List<CC3DListBinaryBlock>();
        var spoolGate = new object();
        double worstProductionMsPerRecord = 0;
        long bufferedUs = 0;
        double worstMsPerRecord = 0;
        int completedTimeout = 0;
        bool allUploaded = false;
        // The producer starts at once on the thread pool and observes ct itself, so it can compile
        // while preparation runs.
        var producer = Task.Run(() => ProduceAsync(), CancellationToken.None);
        try {
            try {
                await PrepareAsync(options, ct).ConfigureAwait(false);
                if (options.BeforeFirstRecord is not null) {
                    await _gates.Wire.WaitAsync(ct).ConfigureAwait(false);
                    try { await options.BeforeFirstRecord(ct).ConfigureAwait(false); }
                    catch (Exception error) when (error is not CC3DHostPreStartRejectedException) { _wireUncertain = true; throw; }
                    finally { _gates.Wire.Release(); }
                }
                _completionClock.Restart();
                // The fixed leading frames use index -1, which keeps them out of the rate
                // measurement and the coverage check.
                await UploadAsync(new CC3DListBinaryBlock(CC3DListProtocol.Offset(0, 0).Frame, 0), -1).ConfigureAwait(false);
                await UploadAsync(new CC3DListBinaryBlock(new byte[] { 0x4C, 0x06, 0, 0, 0, 0 }, 0), -1).ConfigureAwait(false);
                // Waits for the next block while, once started, checking execution at each poll
                // interval.
                while (true) {
                    var canRead = ready.Reader.WaitToReadAsync(ct).AsTask();
                    while (!canRead.IsCompleted) {
                        await Task.WhenAny(canRead, Task.Delay(Math.Max(1, options.PollIntervalMilliseconds), ct)).ConfigureAwait(false);
                        ct.ThrowIfCancellationRequested();
                        await ObserveProducerAsync().ConfigureAwait(false);
                        // Before the first start only the upload timeout applies, and there is no
                        // execution to watch.
                        if (_starts == 0) { CheckTimeout(options); continue; }
                        var state = await SnapshotAsync(ct).ConfigureAwait(false);
                        CheckStarved(state);
                        if (_completionClock.ElapsedMilliseconds > CompletionLimit()) throw new TimeoutException("CC3D finite binary producer timed out.");
                        Report(options, state);
                    }
                    // False means the producer completed the channel; a producer error is rethrown
                    // here instead.
                    if (!await canRead.ConfigureAwait(false)) break;
                    while (ready.Reader.TryRead(out var block)) {
                        await UploadAsync(block, 0).ConfigureAwait(false);
                        // The head of the spool is the block just uploaded, so removing it keeps
                        // index 0 pointing at the next block.
                        lock (spoolGate) spool.RemoveAt(0);
                        // Frees one lookahead slot for the producer.
                        slots?.Release();
                    }
                }
                // Awaiting the producer returns its timeout or rethrows its failure.
                completedTimeout = await producer.ConfigureAwait(false);
                if (_starts > 0 && _recordsSubmitted != _recordsWritten) CheckStarved(await SnapshotAsync(ct).ConfigureAwait(false));
                await CommitTailAsync(ct).ConfigureAwait(false);
                allUploaded = true;
                // If coverage never justified an earlier start, the job starts now that everything
                // is committed.
                if (_starts == 0) await StartWithCoverageAsync().ConfigureAwait(false);
                while (true) {
                    ct.ThrowIfCancellationRequested();
                    var state = await SnapshotAsync(ct).ConfigureAwait(false);
                    if (await WaitForPendingStartAsync(state, options, ct).ConfigureAwait(false)) continue;
                    if (_completionClock.ElapsedMilliseconds > completedTimeout) throw new TimeoutException("CC3D finite binary completion timed out.");
                    if ((state.TaskStatus & (CC3DSummaryStatus.MarkEnd | CC3DSummaryStatus.MarkBusy)) == CC3DSummaryStatus.MarkEnd) {
                        // An idle finite stream with records still in the pool is a fault; no
                        // restart is issued.
                        if (state.FreeCount != _emptyCapacity) throw Fault("CC3D finite stream ended with unexecuted records; no restart was issued.");
                        return new(_framesWritten, _recordsWritten, _recordsSubmitted, _starts, true) { UsbFramesWritten = _usbFramesWritten, CompletedCopies = 1 };
                    }
                    Report(options, state);
                    await PollDelayAsync(options, ct).ConfigureAwait(false);
                }
            } catch (Exception error) {
                var originalWireUncertain = _wireUncertain;
                try { await AbortOwnedAsync(abortState).ConfigureAwait(false); }
                catch (Exception abortError) { error.Data["CC3D.List.CleanupFailure"] = abortError; }
                error.Data["CC3D.List.WireUncertain"] = _wireUncertain;
                if (originalWireUncertain && error is not OperationCanceledException) {
                    var uncertain = new CC3DListSessionException($"Binary LIST transfer outcome is uncertain and was not replayed: {error.Message}", [.. _diagnostics], [.. _recentOpcodes], error, [.. _responseFailures], null, null);
                    foreach (DictionaryEntry entry in error.Data) uncertain.Data[entry.Key] = entry.Value;
                    throw uncertain;
                }
                throw;
            }
        } finally {
            // Cancels and observes the producer so it never outlives the job; its exception was
            // already handled through the channel.
            cancellation.Cancel();
            try { await producer.ConfigureAwait(false); } catch { }
            _completionClock.Stop();
            lock (_stateGate) { _activeCancellation = null; _activeAbortState = null; }
            _ownsJob = false;
            _gates.Run.Release();
        }

        // Reads blocks, records production timing, spools them and hands them to the channel; it
        // ends by requesting the completion timeout.
        async Task<int> ProduceAsync() {
            try {
                int records = 0;
                var clock = new Stopwatch();
                await using var enumerator = blocks.GetAsyncEnumerator(ct);
                while (true) {
                    // One slot is taken before each block and released after that block is
                    // uploaded.
                    if (slots is not null) await slots.WaitAsync(ct).ConfigureAwait(false);
                    // The clock measures how long the source takes to produce each block.
                    clock.Restart();
                    if (!await enumerator.MoveNextAsync().ConfigureAwait(false)) break;
                    clock.Stop();
                    var block = enumerator.Current;
                    records = checked(records + block.RecordCount);
                    // Without the lookahead limit, the whole job is capped at 500000 records.
                    if (slots is null && records > 500000) throw new InvalidDataException("Binary LIST exceeds the x86 completion-first job budget.");
                    lock (spoolGate) {
                        // Only blocks of 256 or more records set the production rate.
                        if (block.RecordCount >= 256)
                            worstProductionMsPerRecord = Math.Max(worstProductionMsPerRecord, clock.Elapsed.TotalMilliseconds / block.RecordCount);
                        spool.Add(block);
                    }
                    await ready.Writer.WriteAsync(block, ct).ConfigureAwait(false);
                }
                int timeout = await completeProducer(ct).ConfigureAwait(false);
                if (timeout <= 0) throw new InvalidDataException("Missing finite completion timeout.");
                // Completing the writer lets the upload loop see the end of the stream.
                ready.Writer.TryComplete();
                return timeout;
            } catch (Exception error) {
                // Faulting the channel makes WaitToReadAsync in the upload loop rethrow this
                // error.
                ready.Writer.TryComplete(error);
                throw;
            }
        }

        // Before the producer reports its own timeout, the larger of the configured limit and the
        // streaming callback applies. Zero from both means no limit, as a zero timeout is disabled.
        int CompletionLimit() => completedTimeout > 0 ? completedTimeout
            : Math.Max(options.CompletionTimeoutMilliseconds, options.StartDuringCompilation ? options.StreamingCompletionTimeoutMilliseconds?.Invoke() ?? 0 : 0) is int limit && limit > 0 ? limit : int.MaxValue;

        // Picks up the producer's timeout, or rethrows its error, as soon as it has finished.
        async Task ObserveProducerAsync() {
            if (producer.IsCompleted) completedTimeout = await producer.ConfigureAwait(false);
        }

        // After a start and before the final commit, MarkEnd without MarkBusy means the controller
        // ran out of buffered records.
        void CheckStarved((CC3DSummaryStatus TaskStatus, uint FreeCount) state) {
            if (_starts != 0 && !_triggerPending && !allUploaded && (state.TaskStatus & (CC3DSummaryStatus.MarkEnd | CC3DSummaryStatus.MarkBusy)) == CC3DSummaryStatus.MarkEnd)
                throw Fault("CC3D finite stream exhausted its execution buffer before the final commit; stopped without restart or replay.");
        }

        // Reports the coverage figures to the callback, commits the tail, then starts; the
        // completion clock restarts so it counts from the start.
        async Task StartWithCoverageAsync() {
            double production;
            lock (spoolGate) production = worstProductionMsPerRecord;
            options.BinaryStartCoverage?.Invoke(_recordsWritten, bufferedUs / 1000d, worstMsPerRecord, completedTimeout > 0, production);
            await CommitTailAsync(ct).ConfigureAwait(false);
            _completionClock.Restart();
            await StartAsync(options, ct).ConfigureAwait(false);
            if (!_triggerPending) _completionClock.Restart();
        }

        // Uploads one block in pieces as space frees; index is the block's position in the spool,
        // or -1 for fixed frames.
        async Task UploadAsync(CC3DListBinaryBlock block, int index) {
            int offset = 0;
            while (offset < block.ByteCount) {
                ct.ThrowIfCancellationRequested();
                await ObserveProducerAsync().ConfigureAwait(false);
                var clock = Stopwatch.StartNew();
                var state = await SnapshotAsync(ct).ConfigureAwait(false);
                if (await WaitForPendingStartAsync(state, options, ct).ConfigureAwait(false)) continue;
                CheckStarved(state);
                if (_starts == 0) CheckTimeout(options);
                else if (_completionClock.ElapsedMilliseconds > CompletionLimit()) throw new TimeoutException("CC3D finite binary completion timed out.");
                if (state.FreeCount == 0) {
                    // Before any start a full pool cannot drain, so the preload failed to reach
                    // coverage.
                    if (_starts == 0) throw Fault("The active LIST pool cannot cover continuous execution at the measured upload rate; nothing was started.");
                    await PollDelayAsync(options, ct).ConfigureAwait(false);
                    continue;
                }
                // With dark set, a fixed frame opens each new segment ahead of the block's
                // records.
                if (dark && _pointer % 10000 == 0) {
                    await WriteBlockBatchAsync(new CC3DListBinaryBlock(new byte[] { 0x06, 0x04, 0, 0 }, 0), 0, state.FreeCount, options, false, ct).ConfigureAwait(false);
                    state = await SnapshotAsync(ct).ConfigureAwait(false);
                    CheckStarved(state);
                }
                long recordsBefore = _recordsWritten;
                int written = await WriteBlockBatchAsync(block, offset, state.FreeCount, options, dark, ct).ConfigureAwait(false);
                // Adds the movement time of the records just written to the buffered total.
                bufferedUs += CC3DBinaryFeedPlan.MovementMicroseconds(block, offset, written);
                offset += written;
                long accepted = _recordsWritten - recordsBefore;
                // The rate uses batches of 256 or more records with the same byte scaling as the
                // command path.
                if (index >= 0 && accepted >= 256)
                    worstMsPerRecord = Math.Max(worstMsPerRecord, clock.Elapsed.TotalMilliseconds / accepted * Math.Max(1, 16.0 * accepted / written));
                await ObserveProducerAsync().ConfigureAwait(false);
                // Before the first start, coverage is checked after each write: with the
                // producer's timeout known the whole spooled remainder must be covered, and
                // otherwise only StartDuringCompilation may start, also counting the production
                // rate.
                if (_starts == 0 && index >= 0 && worstMsPerRecord > 0) {
                    bool covered;
                    lock (spoolGate)
                        covered = completedTimeout > 0
                            ? CC3DBinaryFeedPlan.CoversRemaining(spool, index, offset, bufferedUs, worstMsPerRecord, dark)
                            : options.StartDuringCompilation && CC3DBinaryFeedPlan.CoversProducingPrefix(spool, index, offset, _recordsWritten, bufferedUs, worstMsPerRecord, worstProductionMsPerRecord, dark);
                    if (covered) await StartWithCoverageAsync().ConfigureAwait(false);
                }
                Report(options, state);
            }
        }
    }

    /// <summary>
    /// Cancels the active job, then aborts its queue directly; the token is checked only after
    /// cancelling, so a cancelled caller still stops the job.
    /// </summary>
    internal async Task StopAsync(CancellationToken token = default) {
        CancellationTokenSource? cancellation;
        AbortState? abortState;
        lock (_stateGate) { cancellation = _activeCancellation; abortState = _activeAbortState; }
        try { cancellation?.Cancel(); }
        catch (ObjectDisposedException) { }
        token.ThrowIfCancellationRequested();
        if (abortState is not null) await AbortOwnedAsync(abortState).ConfigureAwait(false);
    }

    /// <summary>
    /// Volatile read because callers may ask from another thread.
    /// </summary>
    internal bool HasUncertainWire => Volatile.Read(ref _wireUncertain);

    /// <summary>
    /// Merges the LIST and home uncertainty flags and the cleanup failure text; list false with
    /// home true gives true, and null is returned when neither is present.
    /// </summary>
    internal static CC3DListFailureEvidence? FailureEvidence(Exception? error) {
        if (error is null) return null;
        bool? value = error.Data["CC3D.List.WireUncertain"] is bool flag ? flag : null;
        if (error.Data["CC3D.Home.WireUncertain"] is bool homeAttempted) value = (value == true) | homeAttempted;
        string? cleanupFailure = (error.Data["CC3D.List.CleanupFailure"] as Exception)?.ToString();
        // Long cleanup text is cut to 8192 characters.
        if (cleanupFailure?.Length > 8192) cleanupFailure = cleanupFailure[..8192] + "...<truncated>";
        return value is null && cleanupFailure is null ? null : new(value, cleanupFailure);
    }

    /// <summary>Releases one verified E5 wait. The caller must not retry when this throws.</summary>
    internal async Task ReleaseWaitAsync(CancellationToken token = default) {
        await _gates.Wire.WaitAsync(token).ConfigureAwait(false);
        try {
            if (!_ownsJob || _abortSent) throw new InvalidOperationException("There is no owned active LIST wait to release; E5 cannot be resumed.");
            // The complete-copy planner releases its own refill waits; a second E5 here would release one too early.
            if (_copyRefillOwnsWait) return;
            byte[] release = CC3DListProtocol.ReleaseWait();
            byte[] response = await ExchangeCoreAsync(release, token).ConfigureAwait(false);
            CC3DListProtocol.DecodeReleaseWait(response, response.Length);
        }
        finally { _gates.Wire.Release(); }
    }

    /// <summary>
    /// Idle board and VM, optional Abort of the owned queue, capacity reads, then an empty pool and
    /// a pointer on a segment boundary are required before the segment and mode are selected and
    /// checked.
    /// </summary>
    async Task PrepareAsync(CC3DListSessionOptions options, CancellationToken ct) {
        var status = await ReadStatusAsync(ct).ConfigureAwait(false);
        byte[] vmResponse = await QueryAsync(CC3DListProtocol.QueryVmStatus(), ct).ConfigureAwait(false);
        var vm = CC3DListProtocol.DecodeVmStatus(vmResponse, vmResponse.Length);
        if (status.HasFlag(CC3DSummaryStatus.MarkBusy) || vm.Busy) throw Fault("The CC3D board is already executing; ownership must be resolved before preparing a LIST.");
        if (vm.HasError) throw Fault("The CC3D LIST VM reports an existing fault.");
        if (options.DiscardOwnedQueue) {
            // Ownership is claimed before the Abort, so cleanup can abort again if a later step
            // fails.
            _ownsJob = true;
            await WriteAsync(CC3DListProtocol.Abort(), ct).ConfigureAwait(false);
            await ReadStatusAsync(ct).ConfigureAwait(false); // Issue one fresh status read after Abort.
        }
        // Total capacity is read first because the free and pointer decoders use it as their
        // bound.
        byte[] total = await QueryAsync(CC3DListProtocol.QueryTotalCapacity(), ct).ConfigureAwait(false);
        _totalCapacity = CC3DListProtocol.DecodeTotalCapacity(total, total.Length);
        // While _emptyCapacity is still 0, ReadFreeAsync skips its pool-grew check.
        _emptyCapacity = await ReadFreeAsync(ct).ConfigureAwait(false);
        if (_emptyCapacity == 0 || _emptyCapacity % 10000 != 0) throw Fault("An empty active LIST pool was required before preparing this job.");
        // A 20000-record pool has segments 0 and 1 only.
        if (options.StartSegment >= _emptyCapacity / 10000) throw Fault("The requested start segment is outside the current active LIST pool.");
        if (await ReadPointerAsync(ct).ConfigureAwait(false) % 10000 != 0) throw Fault("The existing producer segment is not empty.");
        _ownsJob = true;
        await WriteAsync(CC3DListProtocol.SelectWriteSegment(options.StartSegment, false), ct).ConfigureAwait(false);
        await WriteAsync(CC3DListProtocol.SetMode(options.Mode), ct).ConfigureAwait(false);
        await ReadStatusAsync(ct).ConfigureAwait(false);
        _pointer = await ReadPointerAsync(ct).ConfigureAwait(false);
        // The pointer must land on the chosen segment's first slot, e.g. segment 1 gives 10000.
        if (_pointer != options.StartSegment * 10000) throw Fault("The controller did not select the requested empty LIST segment.");
        // An unchanged free count shows no other producer wrote during preparation.
        if (await ReadFreeAsync(ct).ConfigureAwait(false) != _emptyCapacity) throw Fault("The LIST pool changed during preparation; another producer may be using the channel.");
    }

    /// <summary>
    /// Pads a partly filled segment so the controller takes it: pointer 23500 with pool 40000 is
    /// expected at 30000, and 6500 padding slots are counted as allocated.
    /// </summary>
    async Task CommitTailAsync(CancellationToken ct) {
        uint position = _pointer % 10000;
        if (position == 0) return;
        // The modulo handles the last segment: pointer 39500 with pool 40000 is expected at 0.
        uint expected = (_pointer + 10000 - position) % _emptyCapacity;
        await WriteAsync(CC3DListProtocol.CommitCurrentSegment(), ct).ConfigureAwait(false);
        uint pointer = await ReadPointerAsync(ct).ConfigureAwait(false);
        if (pointer != expected) throw Fault($"LIST short-segment commit pointer mismatch: expected {expected}, received {pointer}.");
        _pointer = pointer; _allocatedSlots += 10000 - position; _recordsSubmitted = _recordsWritten;
        await ReadStatusAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Refuses a start with nothing submitted or with nothing new since the last one; only
    /// automatic mode may start again.
    /// </summary>
    async Task StartAsync(CC3DListSessionOptions options, CancellationToken ct) {
        if (_recordsSubmitted == 0 || _starts > 0 && _recordsSubmitted <= _submittedAtLastStart) throw Fault("Refusing an empty or duplicate LIST start request.");
        if (_starts > 0 && options.Mode != CC3DListMode.Automatic) throw Fault("Only automatic streaming can establish another execution batch.");
        await _gates.Wire.WaitAsync(ct).ConfigureAwait(false);
        try {
            // The first-start callback runs once per job, under Wire, just before the execute
            // write.
            if (!_firstStartCallbackInvoked) {
                _firstStartCallbackInvoked = true;
                if (options.BeforeFirstStart is not null) try { await options.BeforeFirstStart(ct).ConfigureAwait(false); }
                    catch (Exception error) when (error is not CC3DHostPreStartRejectedException and not CC3DHostPreStartCanceledException && !CC3DUsbRequestBoundary.WasNotSubmitted(error)) { _wireUncertain = true; throw; }
            }
            ct.ThrowIfCancellationRequested();
            // WriteCoreAsync is used because Wire is already held; the semaphore is not reentrant.
            await WriteCoreAsync(CC3DListProtocol.ExecuteCurrentQueue(false), ct).ConfigureAwait(false);
            _starts++; _submittedAtLastStart = _recordsSubmitted;
        } finally { _gates.Wire.Release(); }
        // Trigger state is set after the wire is released; the status read below also checks for
        // faults.
        _triggerPending = options.WaitForTrigger;
        _triggerClock = Stopwatch.StartNew();
        if (_triggerPending) _completionClock.Stop();
        await ReadStatusAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Throws only when gap detection is on, records remain, a start has happened, no trigger is
    /// pending and the controller reports MarkEnd without MarkBusy.
    /// </summary>
    void CheckUninterruptedExecution((CC3DSummaryStatus TaskStatus, uint FreeCount) snapshot, CC3DListSessionOptions options, bool incomplete) {
        if (!(options.RequireUninterruptedExecution || options.UseFiniteStartCoverage) || !incomplete || _starts == 0 || _triggerPending || !snapshot.TaskStatus.HasFlag(CC3DSummaryStatus.MarkEnd) || snapshot.TaskStatus.HasFlag(CC3DSummaryStatus.MarkBusy)) return;
        var error = Fault("CC3D sequence exhausted its execution buffer before all records completed; stopped without restart or replay.", (ushort)snapshot.TaskStatus);
        if (options.RequireUninterruptedExecution) error.Data["CC3D.List.FiberSequenceInterrupted"] = true;
        error.Data["CC3D.List.FiniteStreamInterrupted"] = true;
        throw error;
    }

    /// <summary>
    /// Restarts an automatic job only after a first start, with no trigger pending and no
    /// half-filled segment, when the controller is idle with records queued that were submitted
    /// since the last start.
    /// </summary>
    async Task RestartIfStarvedAsync((CC3DSummaryStatus TaskStatus, uint FreeCount) snapshot, CC3DListSessionOptions options, CancellationToken ct) {
        if (options.Mode != CC3DListMode.Automatic || _starts == 0 || _triggerPending || _pointer % 10_000 != 0) return;
        if (snapshot.TaskStatus.HasFlag(CC3DSummaryStatus.MarkEnd) &&
            !snapshot.TaskStatus.HasFlag(CC3DSummaryStatus.MarkBusy) &&
            snapshot.FreeCount < _emptyCapacity && _recordsSubmitted > _submittedAtLastStart) {
            // Modes that forbid gaps fault here instead of restarting.
            CheckUninterruptedExecution(snapshot, options, true);
            await StartAsync(options, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The trigger counts as fired once the controller is busy or has already finished; returning
    /// true makes the caller poll again.
    /// </summary>
    async Task<bool> WaitForPendingStartAsync((CC3DSummaryStatus TaskStatus, uint FreeCount) status, CC3DListSessionOptions options, CancellationToken ct) {
        if (!_triggerPending) return false;
        if (status.TaskStatus.HasFlag(CC3DSummaryStatus.MarkBusy) || (status.TaskStatus.HasFlag(CC3DSummaryStatus.MarkEnd) && status.FreeCount == _emptyCapacity)) {
            _triggerPending = false; _completionClock.Start(); return false;
        }
        if (_triggerClock!.ElapsedMilliseconds >= options.TriggerTimeoutMilliseconds)
            throw new TimeoutException("LIST external/IO trigger timed out; the queued task will be discarded.");
        Report(options, status); await PollDelayAsync(options, ct).ConfigureAwait(false); return true;
    }

    async Task<(CC3DSummaryStatus TaskStatus, uint FreeCount)> SnapshotAsync(CancellationToken ct) {
        var status = await ReadStatusAsync(ct).ConfigureAwait(false);
        uint free = await ReadFreeAsync(ct).ConfigureAwait(false);
        // A busy bit alongside an empty pool can be stale, so status is read again.
        if (status.HasFlag(CC3DSummaryStatus.MarkBusy) && free == _emptyCapacity)
            status = await ReadStatusAsync(ct).ConfigureAwait(false); // Re-read so ready/fault is not masked by a stale busy bit.
        return (status, free);
    }

    /// <summary>
    /// Every status read is also a fault check: summary and detailed status, optional correction
    /// and clock requirements, and the input interlock.
    /// </summary>
    async Task<CC3DSummaryStatus> ReadStatusAsync(CancellationToken ct) {
        byte[] response = await QueryAsync(CC3DListProtocol.QueryTaskStatus(), ct).ConfigureAwait(false);
        var status = CC3DListProtocol.DecodeTaskStatus(response, response.Length);
        byte[] detailedResponse = await QueryAsync(CC3DListProtocol.QueryDetailedStatus(), ct).ConfigureAwait(false);
        var detailed = CC3DListProtocol.DecodeDetailedStatus(detailedResponse, detailedResponse.Length);
        bool command = status.HasFlag(CC3DSummaryStatus.ListExecutionError) || status.HasFlag(CC3DSummaryStatus.CommandError);
        var observed = status | detailed.Status;
        bool fiberGridInvalid = _requireValidCorrection && observed.HasFlag(CC3DSummaryStatus.CorrectionInvalid);
        bool clockInvalid = _requireValidClock && observed.HasFlag(CC3DSummaryStatus.RtcError);
        if (detailed.HasError || command || (status & CC3DSummaryStatus.ProgramReady) == 0 || (detailed.Status & CC3DSummaryStatus.ProgramReady) == 0 || fiberGridInvalid || clockInvalid) {
            _diagnostics.Add(detailed);
            // The follow-up detailed read is added to the diagnostics as well.
            if (detailed.RequiresListErrorFollowup) {
                detailedResponse = await QueryAsync(CC3DListProtocol.QueryDetailedStatus(), ct).ConfigureAwait(false);
                _diagnostics.Add(CC3DListProtocol.DecodeDetailedStatus(detailedResponse, detailedResponse.Length));
            }
            string reason = (status & CC3DSummaryStatus.ProgramReady) == 0 || (detailed.Status & CC3DSummaryStatus.ProgramReady) == 0 ? "program is not ready" : fiberGridInvalid ? "correction grid became invalid" : clockInvalid ? "RTC is invalid" : "command or LIST execution error";
            throw Fault($"CC3D LIST fault ({reason}): status 0x{(ushort)status:X4}, detailed status 0x{(ushort)detailed.Status:X4}, detail 0x{detailed.RawDetail:X4}.", (ushort)observed);
        }
        if (_inputSafetyCheck is not null) {
            // Reads a 4-byte input snapshot; its low 16 bits of a big-endian value go to the
            // safety check.
            byte[] inputResponse = await QueryAsync(CC3DFrameCodec.EncodeRequest(CC3DOpcode.ReadIo, new CC3DPayloadWriter().U16(0).ToArray()), ct).ConfigureAwait(false);
            var inputs = CC3DFrameCodec.DecodeStandardResponse(CC3DOpcode.ReadIo, inputResponse, inputResponse.Length);
            if (inputs.Length != 4 || !_inputSafetyCheck((ushort)CC3DBigEndian.ReadUInt32(inputs.Span))) throw Fault("CC3D live input safety interlock is active.");
        }
        return status;
    }

    async Task<uint> ReadFreeAsync(CancellationToken ct) {
        byte[] response = await QueryAsync(CC3DListProtocol.QueryFreeCapacity(), ct).ConfigureAwait(false);
        uint free = CC3DListProtocol.DecodeFreeCapacity(response, response.Length, _totalCapacity);
        // Free space above the prepared pool means the pool changed under the job.
        if (_emptyCapacity != 0 && free > _emptyCapacity) throw Fault("The active LIST capacity changed during this job.");
        return free;
    }

    async Task<uint> ReadPointerAsync(CancellationToken ct) {
        byte[] response = await QueryAsync(CC3DListProtocol.QueryWritePointer(false), ct).ConfigureAwait(false);
        uint pointer = CC3DListProtocol.DecodeWritePointer(response, response.Length, false, _totalCapacity);
        // Any pointer outside the prepared pool faults.
        if (_emptyCapacity != 0 && pointer >= _emptyCapacity) throw Fault("The LIST pointer lies outside the owned active pool.");
        return pointer;
    }

    async Task<byte[]> QueryAsync(byte[] request, CancellationToken ct) {
        await _gates.Wire.WaitAsync(ct).ConfigureAwait(false);
        try { return await ExchangeCoreAsync(request, ct).ConfigureAwait(false); } finally { _gates.Wire.Release(); }
    }

    /// <summary>
    /// One 64-byte response with a 1000 ms timeout; each reply is validated by its request opcode
    /// before it is returned.
    /// </summary>
    async Task<byte[]> ExchangeCoreAsync(byte[] request, CancellationToken ct) {
        var response = new byte[64];
        RecordOpcodes(request);
        int read;
        try { read = await _exchange.ExchangeEp2Ep6Async(request, response, 1000, ct).ConfigureAwait(false); }
        catch (Exception error) when (!CC3DUsbRequestBoundary.WasNotSubmitted(error)) {
            _wireUncertain = true;
            // After a start, a cancelled status-type query is flagged because its reply may still
            // arrive later.
            if (_ownsJob && !_abortSent && _starts > 0 && error is OperationCanceledException && ct.IsCancellationRequested && request[0] is 0x8D or 0x90 or 0x93 or 0x9D or 0x9F or 0xC8 or 0xC9 or 0xD7 or 0xE1) {
                // A cancelled submitted EP6 query could still complete later.
                error.Data["CC3D.List.StartedReadQueryCancelled"] = true;
                error.Data["CC3D.List.CancelledQueryOpcode"] = request[0];
            }
            throw; // Timeout/cancellation may fire after LIST execution has begun.
        }
        try {
            // A reply shorter than 2 bytes or longer than the buffer is treated as malformed.
            if (read is < 2 or > 64) throw new CC3DProtocolException("Missing or oversized LIST query response.");
            System.Array.Resize(ref response, read);
            switch (request[0]) {
                case 0xD7: CC3DListProtocol.DecodeTotalCapacity(response, read); break;
                // Until total capacity is known, 200000 is used as the decoder bound.
                case 0x8D: CC3DListProtocol.DecodeFreeCapacity(response, read, _totalCapacity == 0 ? 200_000u : _totalCapacity); break;
                case 0xE1: CC3DListProtocol.DecodeWritePointer(response, read, false, _totalCapacity == 0 ? 200_000u : _totalCapacity); break;
                case 0x90: CC3DListProtocol.DecodeTaskStatus(response, read); break;
                case 0x9F: CC3DListProtocol.DecodeDetailedStatus(response, read); break;
                case 0x9D:
                    if (CC3DFrameCodec.DecodeStandardResponse(CC3DOpcode.ReadIo, response, read).Length != 4) throw new CC3DProtocolException("CC3D input response must contain a 32-bit input snapshot.");
                    break;
                case 0xC8:
                    if (read != 14 || !request.SequenceEqual<byte>([0xC8, 0x04, 0, 0]) || CC3DFrameCodec.DecodeStandardResponse((CC3DOpcode)0xC8, response, read).Length != 12) throw new CC3DProtocolException("Invalid XYZ encoder snapshot response.");
                    break;
                case 0xC9:
                    if (read != 4 || !request.SequenceEqual<byte>([0xC9, 0x03, 0x03, 0]) || CC3DFrameCodec.DecodeStandardResponse((CC3DOpcode)0xC9, response, read).Length != 2) throw new CC3DProtocolException("Invalid general encoder low-16 response.");
                    break;
                case 0x93: CC3DListProtocol.DecodeVmStatus(response, read); break;
                case 0xA0: CC3DListProtocol.DecodeReleaseWait(response, read); break;
                // Only the opcodes above are accepted as queries.
                default: throw new CC3DProtocolException("Unsupported LIST session query.");
            }
        } catch (CC3DProtocolException) {
            // A malformed reply leaves the device state unknown, so the wire is marked uncertain
            // and the raw bytes are recorded.
            _wireUncertain = true;
            _responseFailures.Add(new(request[0], read, response[..Math.Clamp(read, 0, response.Length)].ToArray()));
            throw;
        }
        return response;
    }

    async Task WriteAsync(byte[] request, CancellationToken ct) {
        await _gates.Wire.WaitAsync(ct).ConfigureAwait(false);
        try { await WriteCoreAsync(request, ct).ConfigureAwait(false); } finally { _gates.Wire.Release(); }
    }

    async Task WriteCoreAsync(byte[] request, CancellationToken ct) {
        RecordOpcodes(request);
        try { await _transport.WriteEp2Async(request, ct).ConfigureAwait(false); }
        catch (Exception error) when (error is not CC3DHostPreStartRejectedException && !CC3DUsbRequestBoundary.WasNotSubmitted(error)) {
            _wireUncertain = true;
            if (error is OperationCanceledException && ct.IsCancellationRequested) error.Data["CC3D.List.WriteCancelled"] = true;
            throw;
        }
    }

    /// <summary>
    /// Discards the owned queue once per job, sharing the outcome between StopAsync and the job's
    /// catch block.
    /// </summary>
    async Task AbortOwnedAsync(AbortState state) {
        // Cancellation/timeout must discard the owned queue even after the job's normal token has been cancelled.
        // Wait a bounded interval for an in-flight query to leave the USB wire before jumping the queue with Abort.
        if (!await _gates.Wire.WaitAsync(TimeSpan.FromSeconds(2), CancellationToken.None).ConfigureAwait(false)) {
            // A newer job's abort state means this cleanup belongs to a finished job.
            lock (_stateGate) if (!ReferenceEquals(_activeAbortState, state)) return;
            if (state.Attempted) {
                if (state.Failure is not null) throw state.Failure;
                return;
            }
            // Without the wire no Abort is written, but the job is marked aborted and its
            // submission counters cleared, so no later start or release follows.
            state.Attempted = true;
            _abortSent = true;
            _recordsSubmitted = 0;
            _submittedAtLastStart = 0;
            var timeout = new TimeoutException("LIST cleanup could not acquire the USB wire within 2 seconds; the transfer was not replayed.");
            timeout.Data["CC3D.List.CleanupTimedOut"] = true;
            timeout.Data["CC3D.List.WireUncertain"] = true;
            state.Failure = timeout;
            throw timeout;
        }
        try {
            // A second caller rethrows the first attempt's failure or returns quietly.
            if (state.Attempted) {
                if (state.Failure is not null) throw state.Failure;
                return;
            }
            lock (_stateGate) if (!ReferenceEquals(_activeAbortState, state)) return;
            // Nothing to abort if the queue was never touched or an Abort was already sent.
            if (!_ownsJob || _abortSent) return;
            state.Attempted = true;
            _abortSent = true;
            var failures = new List<Exception>();
            static void Record(string phase, Exception error, ref List<Exception> failures) => failures.Add(new IOException($"LIST cleanup {phase} failed.", error));
            // After an uncertain transfer the pipes are reset and the device's own error is read
            // before the Abort.
            if (_wireUncertain) {
                try { _transport.ResetPipes(); } catch (Exception error) { Record("pipe reset", error, ref failures); }
                await Task.Delay(100, CancellationToken.None).ConfigureAwait(false);
                // Read the detailed status before Abort so the device's own error for the failed transfer is recorded.
                try {
                    var detailedResponse = await ExchangeCoreAsync(CC3DListProtocol.QueryDetailedStatus(), CancellationToken.None).ConfigureAwait(false);
                    var detailed = CC3DListProtocol.DecodeDetailedStatus(detailedResponse, detailedResponse.Length);
                    if (detailed.HasError) _diagnostics.Add(detailed);
                    if (detailed.RequiresListErrorFollowup) {
                        detailedResponse = await ExchangeCoreAsync(CC3DListProtocol.QueryDetailedStatus(), CancellationToken.None).ConfigureAwait(false);
                        _diagnostics.Add(CC3DListProtocol.DecodeDetailedStatus(detailedResponse, detailedResponse.Length));
                    }
                } catch (Exception error) {
                    Record("status recovery", error, ref failures);
                    try { _transport.ResetPipes(); } catch (Exception resetError) { Record("second pipe reset", resetError, ref failures); }
                    await Task.Delay(100, CancellationToken.None).ConfigureAwait(false);
                }
            }
            // The Abort write is attempted even if recovery failed.
            try { await WriteCoreAsync(CC3DListProtocol.Abort(), CancellationToken.None).ConfigureAwait(false); } catch (Exception error) { Record("abort write", error, ref failures); }
            _recordsSubmitted = 0; _submittedAtLastStart = 0;
            // All cleanup failures are kept together and rethrown to later callers.
            if (failures.Count != 0) { state.Failure = new AggregateException("Owned LIST cleanup had failures; no execution was replayed.", failures); throw state.Failure; }
        } finally { _gates.Wire.Release(); }
    }

    /// <summary>
    /// Clears every counter, flag, capacity and diagnostic list so each job starts from zero.
    /// </summary>
    void ResetLedger() {
        _ownsJob = _abortSent = _wireUncertain = _firstStartCallbackInvoked = _triggerPending = false; _framesWritten = _usbFramesWritten = 0; _starts = 0;
        _allocatedSlots = _consumedSlots = _copiesFed = _copiesCompleted = 0; _copyFences.Clear(); _copyRefillOwnsWait = false;
        _recordsWritten = _recordsSubmitted = _submittedAtLastStart = 0; _pointer = _totalCapacity = _emptyCapacity = 0;
        _diagnostics.Clear(); _responseFailures.Clear(); _recentOpcodes.Clear(); _completionClock.Reset();
    }

    /// <summary>
    /// Walks frames by their length byte: length 5 advances 6, and a length below 2 stops the walk;
    /// each frame counts as one USB frame.
    /// </summary>
    void RecordOpcodes(byte[] request) {
        for (int i = 0; i + 1 < request.Length;) {
            _recentOpcodes.Enqueue(request[i]);
            _usbFramesWritten++;
            while (_recentOpcodes.Count > 64) _recentOpcodes.Dequeue();
            int length = request[i + 1];
            if (length < 2) break;
            i += length + (length & 1); // Odd standard command lengths are padded by one byte within the same USB frame.
        }
    }

    /// <summary>
    /// The phase is Execution once any start has been issued, otherwise Preparation.
    /// </summary>
    CC3DListSessionException Fault(string message, ushort? failureStatus = null) => new(message, [.. _diagnostics], [.. _recentOpcodes], null, [.. _responseFailures], _starts > 0 ? "Execution" : "Preparation", failureStatus);

    /// <summary>
    /// A zero timeout disables this check.
    /// </summary>
    void CheckTimeout(CC3DListSessionOptions options) {
        if (options.CompletionTimeoutMilliseconds > 0 && _completionClock.ElapsedMilliseconds >= options.CompletionTimeoutMilliseconds) throw new TimeoutException("LIST upload/execution timed out; the owned queue will be discarded.");
    }

    /// <summary>
    /// The observer may issue only these two fixed encoder reads, through the Wire gate.
    /// </summary>
    Task<byte[]> QueryEncoderObservationAsync(byte[] request, CancellationToken ct) {
        if (request is null || !(request.SequenceEqual<byte>([0xC8, 0x04, 0, 0]) || request.SequenceEqual<byte>([0xC9, 0x03, 0x03, 0])))
            throw new ArgumentException("Encoder observation permits only C8 XYZ and C9 GEN reads.", nameof(request));
        return QueryAsync(request, ct);
    }

    /// <summary>
    /// The optional observer runs before each poll delay.
    /// </summary>
    async Task PollDelayAsync(CC3DListSessionOptions options, CancellationToken ct) {
        if (options.ReadOnlyObserverAsync is not null) await options.ReadOnlyObserverAsync(QueryEncoderObservationAsync, ct).ConfigureAwait(false);
        await _delay(TimeSpan.FromMilliseconds(options.PollIntervalMilliseconds), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Consumed = allocated minus occupied: allocated 25000, pool 20000 and free 8000 give 13000
    /// consumed; it must never fall or exceed allocated.
    /// </summary>
    void ConfirmCopies(CC3DListSessionOptions options, (CC3DSummaryStatus TaskStatus, uint FreeCount) status) {
        if (!options.RepeatCopies.HasValue || _starts == 0 || _triggerPending || _abortSent) return;
        long consumed = _allocatedSlots - (_emptyCapacity - status.FreeCount);
        if (consumed < _consumedSlots || consumed < 0 || consumed > _allocatedSlots)
            throw Fault("Continuous LIST reserved-space ledger is inconsistent; completion cannot be certified.");
        // Progress restarts the completion clock, so in copy mode the timeout measures stalls
        // rather than total time.
        if (consumed > _consumedSlots) { _consumedSlots = consumed; _completionClock.Restart(); }
        long before = _copiesCompleted;
        // Passes every fence at or below consumption; the callback receives the highest completed
        // copy.
        while (_copyFences.TryPeek(out var fence) && fence.SlotEnd <= consumed) {
            _copyFences.Dequeue();
            _copiesCompleted = fence.Copy;
        }
        if (_copiesCompleted > before) options.CopyCompleted?.Invoke(_copiesCompleted);
    }

    void Report(CC3DListSessionOptions options, (CC3DSummaryStatus TaskStatus, uint FreeCount) snapshot) =>
        options.Progress?.Invoke(new CC3DListProgress(_framesWritten, _recordsWritten, _recordsSubmitted, _starts, snapshot.FreeCount, snapshot.TaskStatus, _triggerPending, _copiesCompleted));

    static void Validate(IReadOnlyList<CC3DListCommand> commands, CC3DListSessionOptions options) {
        ArgumentNullException.ThrowIfNull(commands);
        ArgumentNullException.ThrowIfNull(options);
        if (commands.Count == 0) throw new ArgumentException("An empty LIST cannot be started.", nameof(commands));
        if (!Enum.IsDefined(options.Mode) || options.StartSegment is < 0 or >= 20 || options.PollIntervalMilliseconds is < 1 or > 1000
            || options.MaximumBatchBytes is < 2 or > 1024 * 1024 || options.PreloadRecords <= 0 || options.CompletionTimeoutMilliseconds < 0 || options.TriggerTimeoutMilliseconds <= 0)
            throw new ArgumentOutOfRangeException(nameof(options), "Invalid LIST session limits.");
        if (options.CopiesPerCommit is < 1 or > 1000) throw new ArgumentOutOfRangeException(nameof(options.CopiesPerCommit));
        if (options.RepeatCopies is < 0 || options.RepeatCopies is not null && options.Mode != CC3DListMode.Automatic)
            throw new ArgumentException("Repeated production jobs require automatic LIST streaming.", nameof(options));
        if (!options.OwnsEmptyQueue && !options.DiscardOwnedQueue) throw new InvalidOperationException("LIST entry requires explicit ownership of an empty queue or authority to discard the idle owned queue.");
    }

    /// <summary>Complete-copy refill applies only to automatic repeats of single-record commands with an absolute position.</summary>
    bool TryGetCopyRefillGroupSize(CC3DListCommand[] job, CC3DListSessionOptions options, out int copies) {
        copies = 0;
        if (!options.BufferCompleteCopies || options.RepeatCopies is null || options.Mode != CC3DListMode.Automatic) return false;
        // 20000 slots of the pool are kept out of the group: with pool 60000, 4 commands and
        // CopiesPerCommit 1000 the group is min(1000, 40000 / 4) = 1000.
        long minimum = (long)_emptyCapacity - 20_000;
        if (minimum < job.Length) return false;
        bool hasPosition = false, relative = false;
        foreach (var command in job) {
            if (command.MaximumRecordCost != 1) return false;
            var frame = command.Frame;
            switch (frame[0]) {
                case 0x00: case 0x01: case 0x1D: case 0x13: case 0x07: case 0x08:
                case 0x2B: case 0x1E: case 0x16: case 0x3E: case 0x3C: case 0x31: case 0x32: case 0x33:
                case 0x11: break;
                case 0x06: if (frame.Length != 4 || frame[2] != 0 || frame[3] != 0) return false; break;
                case 0x4C: if (frame.Length != 6 || frame[2] != 0 || frame[3] != 0 || frame[4] != 0 || frame[5] != 0) return false; break;
                case 0x2A:
                    if (frame.Length != 6) return false;
                    // A first byte 0x2A frame with bytes 0 and 6 after its length sets
                    // hasPosition, and nonzero trailing bytes make it relative.
                    if (frame[2] == 0 && frame[3] == 6) { hasPosition = true; relative = frame[4] != 0 || frame[5] != 0; }
                    break;
                default: return false;
            }
        }
        if (!hasPosition || relative) return false;
        copies = (int)Math.Min((long)options.CopiesPerCommit, minimum / job.Length);
        return copies > 0;
    }

    /// <summary>
    /// Uploads repeated copies in groups of complete copies, each group followed by a host wait
    /// that is released once the controller has reached it and the next group is buffered.
    /// </summary>
    async Task<CC3DListRunResult> RunBufferedCopiesAsync(CC3DListCommand[] job, CC3DListSessionOptions options, int copiesPerGroup, CancellationToken ct) {
        _copyRefillOwnsWait = true;
        options.CopyRefillPlan?.Invoke(copiesPerGroup, checked((int)_emptyCapacity));
        _completionClock.Restart();
        long? previousWaitStart = null;
        while (HasPlannedCopy()) {
            // The last group is shortened: RepeatCopies 10, group size 4 and 8 fed give 2.
            int group = options.RepeatCopies == 0 ? copiesPerGroup : (int)Math.Min((long)copiesPerGroup, options.RepeatCopies!.Value - _copiesFed);
            long groupEndFrame = checked(_framesWritten + group * (long)job.Length);
            while (_framesWritten < groupEndFrame) {
                ct.ThrowIfCancellationRequested();
                var snapshot = await SnapshotAsync(ct).ConfigureAwait(false);
                if (await WaitForPendingStartAsync(snapshot, options, ct).ConfigureAwait(false)) continue;
                CheckUninterruptedExecution(snapshot, options, true);
                ConfirmCopies(options, snapshot);
                CheckTimeout(options);
                if (snapshot.FreeCount == 0) { Report(options, snapshot); await PollDelayAsync(options, ct).ConfigureAwait(false); continue; }
                int batchFree = (int)Math.Min(snapshot.FreeCount, Math.Min(10000 - _pointer % 10000, _emptyCapacity - 1));
                int batchCount = 0, batchBytes = 0;
                int group0 = (int)(_framesWritten % job.Length);
                // Every record costs one slot, so the batch count is bounded by free space
                // directly.
                while (_framesWritten + batchCount < groupEndFrame && batchCount < batchFree) {
                    var command = job[(group0 + batchCount) % job.Length];
                    int frameLength = command.FrameLength;
                    if (batchBytes + frameLength > options.MaximumBatchBytes) break;
                    batchBytes += frameLength; batchCount++;
                }
                if (batchCount == 0) throw Fault("The complete-copy refill cannot accommodate its next verified record.");
                var batch = new byte[batchBytes]; int offset = 0;
                for (int i = 0; i < batchCount; i++) { var command = job[(group0 + i) % job.Length]; command.CopyFrameTo(batch.AsSpan(offset)); offset += command.FrameLength; }
                long frameBase = _framesWritten; long slotBase = _allocatedSlots;
                await WriteCopyRefillRecordsAsync(batch, batchCount, ct).ConfigureAwait(false);
                _framesWritten += batchCount; long completeCopies = _framesWritten / job.Length;
                // Exact fences, since every command costs one record.
                for (long copy = _copiesFed + 1; copy <= completeCopies; copy++) _copyFences.Enqueue((slotBase + copy * job.Length - frameBase, copy));
                _copiesFed = completeCopies;
                Report(options, snapshot);
            }
            // Committing the group's tail first keeps the wait record alone at the start of a
            // fresh segment.
            await CommitTailAsync(ct).ConfigureAwait(false);
            // Commit the old tail before arming the next wait.
            long? nextWaitStart = null;
            // nextWaitStart is the slot the wait record occupies; reaching it means everything
            // before it has executed.
            if (HasPlannedCopy()) { nextWaitStart = _allocatedSlots; await WriteCopyRefillRecordsAsync(CC3DListProtocol.HostWait(1).Frame, 1, ct).ConfigureAwait(false); await CommitTailAsync(ct).ConfigureAwait(false); }
            if (_starts == 0) await StartAsync(options, ct).ConfigureAwait(false);
            else if (previousWaitStart is long waitStart) await ReleaseCopyRefillWhenReachedAsync(waitStart, options, ct).ConfigureAwait(false);
            previousWaitStart = nextWaitStart;
        }
        while (true) {
            ct.ThrowIfCancellationRequested();
            var final = await SnapshotAsync(ct).ConfigureAwait(false);
            if (await WaitForPendingStartAsync(final, options, ct).ConfigureAwait(false)) continue;
            CheckUninterruptedExecution(final, options, final.FreeCount != _emptyCapacity);
            ConfirmCopies(options, final);
            CheckTimeout(options);
            Report(options, final);
            if ((final.TaskStatus & (CC3DSummaryStatus.MarkEnd | CC3DSummaryStatus.MarkBusy)) == CC3DSummaryStatus.MarkEnd &&
                final.FreeCount == _emptyCapacity && _recordsWritten == _recordsSubmitted)
                return new(_framesWritten, _recordsWritten, _recordsSubmitted, _starts, true) {
                    UsbFramesWritten = _usbFramesWritten, CompletedCopies = _copiesCompleted };
            await PollDelayAsync(options, ct).ConfigureAwait(false);
        }

        // RepeatCopies of zero means copies never run out.
        bool HasPlannedCopy() => options.RepeatCopies == 0 || _copiesFed < options.RepeatCopies!.Value;
    }

    /// <summary>
    /// Each record must advance the pointer by exactly one slot.
    /// </summary>
    async Task WriteCopyRefillRecordsAsync(byte[] batch, int records, CancellationToken ct) {
        uint before = _pointer;
        await WriteAsync(batch, ct).ConfigureAwait(false);
        uint after = await ReadPointerAsync(ct).ConfigureAwait(false);
        uint accepted = (after + _emptyCapacity - before) % _emptyCapacity;
        if (accepted != records) throw Fault("Complete-copy refill pointer mismatch; the transfer will not be replayed.");
        _pointer = after; _recordsWritten += records; _allocatedSlots += records;
        if (_pointer % 10000 == 0) _recordsSubmitted = _recordsWritten;
    }

    /// <summary>
    /// Polls until execution has consumed every slot before the wait, then releases it if the VM
    /// reports waiting; consumption past the wait means something else released it.
    /// </summary>
    async Task ReleaseCopyRefillWhenReachedAsync(long waitStart, CC3DListSessionOptions options, CancellationToken ct) {
        while (true) {
            ct.ThrowIfCancellationRequested();
            var snapshot = await SnapshotAsync(ct).ConfigureAwait(false);
            if (await WaitForPendingStartAsync(snapshot, options, ct).ConfigureAwait(false)) continue;
            CheckUninterruptedExecution(snapshot, options, true);
            ConfirmCopies(options, snapshot);
            CheckTimeout(options);
            long accepted = _allocatedSlots - (_emptyCapacity - snapshot.FreeCount);
            if (accepted > waitStart) throw Fault("The producer refill wait was released outside its owning session.");
            if (accepted == waitStart) {
                // The VM check and the release share one Wire hold so no other exchange slips
                // between them.
                await _gates.Wire.WaitAsync(ct).ConfigureAwait(false);
                try {
                    var statusResponse = await ExchangeCoreAsync(CC3DListProtocol.QueryVmStatus(), ct).ConfigureAwait(false);
                    var status = CC3DListProtocol.DecodeVmStatus(statusResponse, statusResponse.Length);
                    if (status.HasError) throw Fault("The LIST VM faulted while awaiting complete-copy refill.");
                    if (status.Waiting) {
                        var release = CC3DListProtocol.ReleaseWait();
                        var response = await ExchangeCoreAsync(release, ct).ConfigureAwait(false);
                        CC3DListProtocol.DecodeReleaseWait(response, response.Length);
                        return;
                    }
                } finally { _gates.Wire.Release(); }
            }
            // If the wait is not yet reached or the VM is not yet waiting, poll again.
            Report(options, snapshot); await PollDelayAsync(options, ct).ConfigureAwait(false); continue;
        }
    }
}
