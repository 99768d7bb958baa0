/*
 * Builds the list-session options for one list run and supplies the hooks the session calls around
 * it. CreateListOptions derives mode, streaming, copy and timeout settings from the execution
 * request and this scope's flags (splitPowers, forceDark, darkStreaming, calibrationFocus).
 * BeforeFirstStart revalidates safety, lease and correction state, then writes laser or preview
 * configuration, galvo enable and input checks before any start. BeforeFirstRecordAsync places the
 * galvo before upload, and ObserveProgress audits list starts. All hooks share the execution's
 * framesWritten counter, audit log, safety failure set and its firstStartPrepared and
 * initialPositionConfirmed flags.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Channels;
using TELVIBEX.Core.Laser.Calibration;

namespace TELVIBEX.Laser.Protocol.CC3D;

internal sealed partial class CC3DHardwareExecutor : IDisposable
{
    private sealed partial class ListRunScope
    {
        /// <summary>
        /// Returns a fresh options object on each call; BeforeFirstRecord and BeforeFirstStart are
        /// attached after the initializer because they depend on further scope state.
        /// </summary>
        internal CC3DListSessionOptions CreateListOptions()
        {
            // Mode is Automatic whenever powers are split or dark streaming is on, Single when
            // only forceDark applies, and otherwise the request's ListMode, defaulting to
            // Automatic for Mark and Single for other modes. CopiesPerCommit packs whole copies
            // into one commit: with a hypothetical 2000 ms target and a 300 ms estimated copy,
            // floor(6.67) gives 6; the duration is floored at 0.1 ms and the result clamped to
            // 1..1000, and it is 1 without RepeatCopies.
            var options = new CC3DListSessionOptions
            {
                Mode = splitPowers || execution.darkStreaming ? CC3DListMode.Automatic
                    : execution.forceDark ? CC3DListMode.Single
                    : execution.request.ListMode ?? (execution.effectiveMode == CC3DExecutionMode.Mark
                        ? CC3DListMode.Automatic : CC3DListMode.Single),
                StartSegment = executionTrace.StartListNumber,
                RepeatCopies = execution.forceDark || splitPowers ? null : execution.request.RepeatCopies,
                RequireUninterruptedExecution = execution.effectiveMode == CC3DExecutionMode.Mark && fiberTimingFrame is not null,
                BufferCompleteCopies = !execution.forceDark && !splitPowers && execution.request.RepeatCopies.HasValue
                    && execution.effectiveMode == CC3DExecutionMode.Mark && fiberTimingFrame is not null,
                CopyRefillPlan = (copies, capacity) =>
                    execution.audit?.Write("continuous_copy_refill_plan", new
                    {
                        copiesPerGroup = copies, activeCapacity = capacity, waitOpcode = "24", releaseOpcode = "A0",
                        boundary = "compiled whole-copy MO off", physicalOutputVerified = false,
                    }),
                StreamFiniteJob = (!splitPowers || splitBinaryDelays) && (execution.darkStreaming
                    || execution.request.StreamFiniteJob && !execution.forceDark && !execution.concurrentRotary
                        && execution.effectiveMode == CC3DExecutionMode.Mark && execution.request.BeforeFirstStartBarrierAsync is null),
                UseFiniteStartCoverage = !splitPowers && execution.request.StreamFiniteJob && !execution.forceDark
                    && calibrationFocus != null && execution.request.BeforeFirstStartBarrierAsync is null,
                StartDuringCompilation = execution.request.StartDuringCompilation && execution.binaryStream is not null
                    && execution.request.BeforeFirstStartBarrierAsync is null && !execution.request.RepeatCopies.HasValue
                    && !execution.concurrentRotary && calibrationFocus == null,
                CopiesPerCommit = execution.request.RepeatCopies.HasValue
                    ? Math.Clamp((int)Math.Floor(ContinuousSegmentTargetMilliseconds
                        / Math.Max(0.1, executionTrace.Summary.EstimatedDurationMs)), 1, 1000)
                    : 1,
                CopyCompleted = execution.forceDark || splitPowers ? null : copies =>
                {
                    // The audit record is written before the caller's callback, so it exists even
                    // if that callback throws; the whole delegate is null for dark or split-power
                    // runs.
                    execution.audit?.Write("continuous_copies_completed", new { copies });
                    // The caller's callback is optional.
                    execution.request.CopyCompleted?.Invoke(copies);
                },
                Progress = ObserveProgress,
                BinaryStartCoverage = (records, movementMs, uploadMsPerRecord, compilationComplete, productionMsPerRecord) =>
                    execution.audit?.Write("binary_start_coverage", new
                    {
                        records, movementMs, uploadMsPerRecord, productionMsPerRecord, rateFactor = 1.5, reserveMs = 200,
                        productionReserveMs = compilationComplete ? 0 : 500,
                        minimumHostReadyRecords = compilationComplete ? 0 : 20000, compilationComplete,
                    }),
                DiscardOwnedQueue = true,
                PollIntervalMilliseconds = execution.request.PollIntervalMilliseconds,
                CompletionTimeoutMilliseconds = completionTimeoutMilliseconds,
                StreamingCompletionTimeoutMilliseconds = execution.binaryStream is null ? null : () =>
                    (int)Math.Ceiling(Math.Min(int.MaxValue, Math.Max((double)execution.request.CompletionTimeoutMilliseconds,
                        execution.binaryStream.EstimatedDurationMilliseconds * 1.5 + 30000))),
                TriggerTimeoutMilliseconds = execution.request.TriggerTimeoutMilliseconds,
                WaitForTrigger = !completedFirstRun && (execution.request.WaitForTrigger || execution.request.StartInput != 0),
                RequireValidCorrection = true,
                ReadOnlyObserverAsync = execution.request.ReadOnlyObserverAsync,
                InputSafetyCheck = execution.request.InputSafetyCheck is null ? null : bits => execution.CheckInputSafety(bits, false, null),
            };
            // The first-record hook is installed only for a preview jump, calibration focus or
            // split powers; otherwise the session runs with no hook there.
            if (lastPreviewJump >= 0 || calibrationFocus != null || splitPowers)
                options.BeforeFirstRecord = BeforeFirstRecordAsync;
            // Each check below throws before the list is started, and firstStartPrepared is set
            // only at the end, so a failed or canceled attempt leaves it false.
            options.BeforeFirstStart = async token =>
            {
                // Failures already collected by earlier steps stop the start here.
                if (execution.safetyFailures.HasFailures) throw execution.safetyFailures.CreateException();
                // Only streamed binary jobs have a header to check against the trace.
                execution.binaryStream?.ValidateHeader(execution.request.Trace);
                execution.audit?.Write("before_first_start", null);
                // Cancellation is raised as a pre-start exception, not as
                // OperationCanceledException.
                if (token.IsCancellationRequested) throw new CC3DHostPreStartCanceledException(token);
                // The applied device correction is required again with the firmware version read
                // for this run.
                if (useAppliedCorrection)
                    CC3DAppliedCorrection.Require(execution.request.DevicePath, execution.request.DeviceCorrectionGridPlan, firmwareVersion);
                // Confirms the operation lease still belongs to this execution before any device
                // writes.
                EnsureCurrentOperationLease(execution.operationLease, execution.capability, token);
                // Only the first analog batch compares the galvo command position with the
                // calibration's initial position; later batches skip the read.
                if (calibrationFocus != null && analogBatchIndex == 0)
                {
                    var observed = await ReadOpticalCommandPositionAsync(execution.transport, token).ConfigureAwait(false);
                    // The position read counts as one frame.
                    execution.framesWritten++;
                    var initial = calibrationFocus.InitialCommandPosition;
                    // A change on any of the three axes rejects the start.
                    if (observed.X != initial.X || observed.Y != initial.Y || observed.Z != initial.Z)
                        throw new CC3DHostPreStartRejectedException("校正试刻准备期间的振镜命令坐标已改变，本次未启动。 / Calibration command position changed before start.");
                }
                // For repeated copies, the first batch moves dark to the trace's initial DAC
                // position; CanReturnOrigin defaults to a check that always allows return.
                if (execution.request.RepeatCopies.HasValue && analogBatchIndex == 0)
                {
                    var origin = new CC3DEncodedPosition(execution.request.Trace!.InitialXDac, execution.request.Trace.InitialYDac,
                        execution.request.Trace.InitialZDac);
                    await MoveDarkPositionAsync(execution.transport, origin, execution.request.Trace.RuntimeDeviceCorrectionGrid,
                        execution.request.CanReturnOrigin ?? (() => true), execution.audit, "continuous_initial_position", token,
                        false, false).ConfigureAwait(false);
                    // The flag is set only after the move completes, and safety failures are
                    // checked again right after it.
                    execution.initialPositionConfirmed = true;
                    if (execution.safetyFailures.HasFailures) throw execution.safetyFailures.CreateException();
                }
                // From the second split-power run on, the IO gate is rewritten with a first
                // argument of 0 and the request's stop input.
                if (splitPowers && completedFirstRun)
                    execution.framesWritten += await WriteAsync(execution.transport,
                        CC3DListProtocol.SetIoGate(0, execution.request.StopInput, execution.request.IoGateFlags), token).ConfigureAwait(false);
                // The attempt flag and owner are set before the write, and the owner is stored
                // under _activeGate so other code holding that lock sees a consistent value.
                execution.polygonConfigurationAttempted = true;
                lock (execution.executor._activeGate) execution.executor._polygonConfigurationOwner = execution.stop;
                execution.framesWritten += await ConfigurePolygonDelayAsync(execution.transport, activePolygonDelay, token).ConfigureAwait(false);
                // The audited mode is 0 for a zero delay and 2 for any other delay.
                execution.audit?.Write("polygon_delay_configured", new
                {
                    microseconds = activePolygonDelay, mode = activePolygonDelay == 0 ? 0 : 2, physicalOutputVerified = false,
                });
                // Mark mode writes, in order: first-pulse suppression, optional fiber timing,
                // optional analog pair, optional UV timing, then laser mode.
                if (execution.effectiveMode == CC3DExecutionMode.Mark)
                {
                    // The frame carries the suppression microseconds followed by a zero 32-bit
                    // word.
                    execution.framesWritten += await WriteAsync(execution.transport, Frame(CC3DOpcode.LaserSetFpk,
                        W().U32(execution.request.FirstPulseSuppressionMicroseconds).U32(0u)), token).ConfigureAwait(false);
                    execution.audit?.Write("first_pulse_suppression_write_completed", new
                    {
                        microseconds = execution.request.FirstPulseSuppressionMicroseconds, opcode = "0xB3",
                        evidence = "USB_WRITE_API_COMPLETED", physicalOutputVerified = false,
                    });
                    // Fiber timing is written only when a timing frame was prepared for this run.
                    if (fiberTimingFrame is not null)
                        execution.framesWritten += await WriteAsync(execution.transport, fiberTimingFrame, token).ConfigureAwait(false);
                    // The analog pair is the channel 2 and channel 3 codes for the current
                    // analogPower.
                    if (execution.analog is not null)
                        execution.framesWritten += await WriteAnalogPairAsync(execution.transport, execution.analog.Code(2, analogPower),
                            execution.analog.Code(3, analogPower), token).ConfigureAwait(false);
                    // Bit 0 is cleared from the request flags before both the UV test and the mode
                    // write.
                    uint modeFlags = execution.request.LaserModeFlags & ~1u;
                    // The UV timing step needs the UV bit and bits 9-10 equal to 1 or 2; for
                    // example, bits 9-10 of 0b10 give 2 and pass, while 0 or 3 skip it.
                    if ((modeFlags & UvModeBit) != 0 && (modeFlags >> 9 & 3u) is 1u or 2u)
                    {
                        // Streams supply their first timing frame; otherwise the first trace
                        // statement with opcode 8 is copied, and First throws if there is none.
                        byte[] timing = execution.binaryStream is not null ? execution.binaryStream.FirstTimingFrame
                            : executionTrace.Statements.First(s => s.Opcode == 8).CopyFrame();
                        // Eight bytes from offset 2 of that timing frame are re-sent under opcode
                        // 0xB1.
                        execution.framesWritten += await WriteAsync(execution.transport,
                            CC3DFrameCodec.EncodeRequest((byte)0xB1, timing.AsSpan(2, 8).ToArray()), token).ConfigureAwait(false);
                    }
                    // The 32-bit mode value is sent low byte first.
                    execution.framesWritten += await WriteAsync(execution.transport, Frame(CC3DOpcode.LaserSetMode,
                        W().U8((byte)modeFlags).U8((byte)(modeFlags >> 8)).U8((byte)(modeFlags >> 16)).U8((byte)(modeFlags >> 24))),
                        token).ConfigureAwait(false);
                }
                else
                {
                    // The built-in pointer is used only when the run is not dark and the request
                    // asks for it.
                    bool builtinPointer = !execution.forceDark && execution.request.UseBuiltinFiberRedLight;
                    if (builtinPointer)
                        execution.framesWritten += await WriteAsync(execution.transport, PreviewModeFrame(18u), token).ConfigureAwait(false);
                    // Opcode 0xEB gets 1 only when neither dark mode nor the built-in pointer
                    // applies, matching the audited externalGuide value.
                    execution.framesWritten += await WriteAsync(execution.transport, Frame((CC3DOpcode)0xEB,
                        W().I16(execution.forceDark || builtinPointer ? (short)0 : (short)1)), token).ConfigureAwait(false);
                    execution.audit?.Write("preview_pointer_configured", new
                    {
                        builtinPointer, modeFlags = builtinPointer ? "0x00000012" : "0x00000000", mainLaser = false,
                        externalGuide = !execution.forceDark && !builtinPointer, physicalOutputVerified = false,
                    });
                }
                // Scanning is enabled after laser or preview configuration has been written.
                execution.framesWritten += await WriteAsync(execution.transport, Frame(CC3DOpcode.GalvoScanEnable, W().U16(1)), token)
                    .ConfigureAwait(false);
                execution.audit?.Write("galvo_scan_enable_api_completed", null);
                // Correction must read as active after this write; the exchange is counted as two
                // frames below.
                var status = await RequireCorrectionActiveAfterCommitAsync(execution.transport, execution.audit, token, afterWrite: true)
                    .ConfigureAwait(false);
                execution.framesWritten += 2;
                execution.request.SummaryStatusObserved?.Invoke(status);
                // The barrier is awaited only until a start has been fully prepared, so an attempt
                // that failed later runs the barrier again.
                if (!execution.firstStartPrepared && execution.request.BeforeFirstStartBarrierAsync is not null)
                    await execution.request.BeforeFirstStartBarrierAsync(token).ConfigureAwait(false);
                // Cancellation is checked again because the barrier may have waited.
                if (token.IsCancellationRequested) throw new CC3DHostPreStartCanceledException(token);
                // Connection and lease are rechecked after the barrier and before the input read.
                CC3DStartRecovery.ForLease(execution.operationLease, execution.request.DevicePath)?.EnsureConnectionCurrent();
                EnsureCurrentOperationLease(execution.operationLease, execution.capability, token);
                if (execution.request.InputSafetyCheck is not null)
                {
                    // A 6-byte response with a 4-byte body is required; any other size is a
                    // protocol error.
                    byte[] response = await ExchangeAsync(execution.transport, Frame(CC3DOpcode.ReadIo, W().U16(0)), token)
                        .ConfigureAwait(false);
                    var body = CC3DFrameCodec.DecodeStandardResponse(CC3DOpcode.ReadIo, response, response.Length);
                    if (response.Length != 6 || body.Length != 4)
                        throw new CC3DProtocolException("CC3D input response must contain exactly one 32-bit input snapshot.");
                    // Only the low 16 bits of the big-endian 32-bit snapshot are checked; the raw
                    // response is passed along too.
                    execution.CheckInputSafety((ushort)CC3DBigEndian.ReadUInt32(body.Span), true, response);
                    execution.framesWritten++;
                }
                // A concurrent rotary run must show its expected initial output pulse count; that
                // exchange counts as two frames.
                if (execution.concurrentRotary)
                {
                    await RequireRotaryOutputCountAsync(execution.transport,
                        execution.request.ConcurrentRotaryMotion!.ExpectedInitialOutputPulseCount, execution.audit,
                        "rotary_pre_start_output_count", token).ConfigureAwait(false);
                    execution.framesWritten += 2;
                }
                // A final failure check guards everything written above before the start is marked
                // prepared.
                if (execution.safetyFailures.HasFailures) throw execution.safetyFailures.CreateException();
                execution.firstStartPrepared = true;
            };
            return options;
        }

        /// <summary>
        /// Audits a list start only when StartRequests is positive and either the start count or
        /// the power batch differs from the last one audited; the status is always forwarded.
        /// </summary>
        internal void ObserveProgress(CC3DListProgress progress)
        {
            // For example, repeated progress with StartRequests 3 in batch 0 is audited once, and
            // again when batch 1 reports 3.
            if (progress.StartRequests > 0
                && (observedListStarts != progress.StartRequests || observedPowerBatch != analogBatchIndex))
            {
                observedListStarts = progress.StartRequests;
                observedPowerBatch = analogBatchIndex;
                execution.audit?.Write("list_execution_start_observed", new
                {
                    progress.StartRequests, progress.FramesWritten, progress.FreeRecords, progress.CompletedCopies,
                    analogBatchIndex, splitPowers, execution.request.RepeatCopies,
                });
            }
            execution.request.SummaryStatusObserved?.Invoke(progress.Status);
        }

        /// <summary>
        /// Positions the galvo before the first record: a dark move to the last preview jump if
        /// there is one, otherwise binding the current command position as the list origin.
        /// </summary>
        internal async Task BeforeFirstRecordAsync(CancellationToken token)
        {
            // The scope supplies the lease and return-allowed checks used by the idle input check
            // and the dark move.
            var scope = new DarkMoveChecks { list = this, token = token };
            EnsureCurrentOperationLease(execution.operationLease, execution.capability, token);
            // Preview path: checks failures, correction and idle inputs before moving.
            if (lastPreviewJump >= 0)
            {
                if (execution.safetyFailures.HasFailures) throw execution.safetyFailures.CreateException();
                if (useAppliedCorrection)
                    CC3DAppliedCorrection.Require(execution.request.DevicePath, execution.request.DeviceCorrectionGridPlan, firmwareVersion);
                // Inputs are checked with the flag true, unlike the session's InputSafetyCheck,
                // which uses false.
                Func<ushort, bool>? inputCheck = execution.request.InputSafetyCheck is null ? null
                    : inputs => execution.CheckInputSafety(inputs, true, null);
                await CheckIdleRecoveryInputsAsync(execution.transport, execution.operationLease, inputCheck, scope.EnsureLeaseCurrent, token, null)
                    .ConfigureAwait(false);
                // The jump statement must carry X and Y DAC values, and Z unless PreviewXyOnly; a
                // missing value throws.
                var statement = executionTrace.Statements[lastPreviewJump];
                // In XY-only preview, Z is sent as 0.
                var position = new CC3DEncodedPosition(statement.XDac!.Value, statement.YDac!.Value,
                    execution.request.PreviewXyOnly ? (short)0 : statement.ZDac!.Value);
                await MoveDarkPositionAsync(execution.transport, position, executionTrace.RuntimeDeviceCorrectionGrid, scope.IsReturnAllowed,
                    execution.audit, execution.request.PreviewXyOnly ? "preview_initial_xy" : "preview_initial_xyz", token,
                    execution.request.PreviewXyOnly, true).ConfigureAwait(false);
                execution.initialPositionConfirmed = true;
                // The preview path ends here and skips the origin binding below.
                return;
            }
            // Origin path: reads the current command position, counted as one frame.
            var current = await ReadOpticalCommandPositionAsync(execution.transport, token).ConfigureAwait(false);
            execution.framesWritten++;
            // For the first calibration batch the expected value is the calibration's initial
            // position; otherwise it is the reading itself, so the comparison cannot fail.
            var expected = calibrationFocus != null && analogBatchIndex == 0 ? calibrationFocus.InitialCommandPosition : current;
            if (current.X != expected.X || current.Y != expected.Y || current.Z != expected.Z)
                throw new CC3DHostPreStartRejectedException("校正试刻准备期间的振镜命令坐标已改变，本次未上传图案。");
            // Re-commands the position just read, then reads it back to confirm the device holds
            // it.
            execution.framesWritten += await WriteAsync(execution.transport,
                Frame(CC3DOpcode.GotoXYZ, W().I16(current.X).I16(current.Y).I16(current.Z)), token).ConfigureAwait(false);
            var confirmed = await ReadOpticalCommandPositionAsync(execution.transport, token).ConfigureAwait(false);
            execution.framesWritten++;
            // A read-back that differs on any axis stops the run before upload.
            if (confirmed.X != current.X || confirmed.Y != current.Y || confirmed.Z != current.Z)
                throw new CC3DHostPreStartRejectedException("振镜列表起点同步未确认，本次未上传图案。");
            // Records both positions and notes the main laser stayed off.
            execution.audit?.Write("calibration_focus_list_origin_bound", new
            {
                current, confirmed, mainLaser = false, source = "A1 pre-COR command position", physicalOutputVerified = false,
            });
        }
    }
}
