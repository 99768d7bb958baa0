using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Channels;
using TELVIBEX.Core.Laser.Calibration;

namespace TELVIBEX.Laser.Protocol.CC3D;

internal sealed partial class CC3DHardwareExecutor : IDisposable
{
    private sealed partial class mi
    {
        internal CC3DListSessionOptions CreateListOptions()
        {
            // splitPowers or darkStreaming always force Automatic and forceDark forces Single;
            // only then does the request's ListMode apply, defaulting to Automatic for Mark and
            // Single otherwise.
            var options = new CC3DListSessionOptions
            {
                Mode = splitPowers || cxz.darkStreaming ? CC3DListMode.Automatic
                    : cxz.forceDark ? CC3DListMode.Single
                    : cxz.request.ListMode ?? (cxz.effectiveMode == CC3DExecutionMode.Mark
                        ? CC3DListMode.Automatic : CC3DListMode.Single),
                StartSegment = executionTrace.StartListNumber,
                RepeatCopies = cxz.forceDark || splitPowers ? null : cxz.request.RepeatCopies,
                RequireUninterruptedExecution = cxz.effectiveMode == CC3DExecutionMode.Mark && fiberTimingFrame is not null,
                BufferCompleteCopies = !cxz.forceDark && !splitPowers && cxz.request.RepeatCopies.HasValue
                    && cxz.effectiveMode == CC3DExecutionMode.Mark && fiberTimingFrame is not null,
                CopyRefillPlan = (copies, capacity) =>
                    cxz.audit?.Write("continuous_copy_refill_plan", new
                    {
                        copiesPerGroup = copies, activeCapacity = capacity, waitOpcode = "24", releaseOpcode = "A0",
                        boundary = "compiled whole-copy MO off", physicalOutputVerified = false,
                    }),
                StreamFiniteJob = (!splitPowers || splitBinaryDelays) && (cxz.darkStreaming
                    || cxz.request.StreamFiniteJob && !cxz.forceDark && !cxz.concurrentRotary
                        && cxz.effectiveMode == CC3DExecutionMode.Mark && cxz.request.BeforeFirstStartBarrierAsync is null),
                UseFiniteStartCoverage = !splitPowers && cxz.request.StreamFiniteJob && !cxz.forceDark
                    && calibrationFocus != null && cxz.request.BeforeFirstStartBarrierAsync is null,
                StartDuringCompilation = cxz.request.StartDuringCompilation && cxz.binaryStream is not null
                    && cxz.request.BeforeFirstStartBarrierAsync is null && !cxz.request.RepeatCopies.HasValue
                    && !cxz.concurrentRotary && calibrationFocus == null,
                CopiesPerCommit = cxz.request.RepeatCopies.HasValue
                    ? Math.Clamp((int)Math.Floor(ContinuousSegmentTargetMilliseconds
                        / Math.Max(0.1, executionTrace.Summary.EstimatedDurationMs)), 1, 1000)
                    : 1,
                CopyCompleted = cxz.forceDark || splitPowers ? null : copies =>
                {
                    cxz.audit?.Write("continuous_copies_completed", new { copies });
                    cxz.request.CopyCompleted?.Invoke(copies);
                },
                Progress = ObserveProgress,
                BinaryStartCoverage = (records, movementMs, uploadMsPerRecord, compilationComplete, productionMsPerRecord) =>
                    cxz.audit?.Write("binary_start_coverage", new
                    {
                        records, movementMs, uploadMsPerRecord, productionMsPerRecord, rateFactor = 1.5, reserveMs = 200,
                        productionReserveMs = compilationComplete ? 0 : 500,
                        minimumHostReadyRecords = compilationComplete ? 0 : 20000, compilationComplete,
                    }),
                DiscardOwnedQueue = true,
                PollIntervalMilliseconds = cxz.request.PollIntervalMilliseconds,
                CompletionTimeoutMilliseconds = completionTimeoutMilliseconds,
                StreamingCompletionTimeoutMilliseconds = cxz.binaryStream is null ? null : () =>
                    (int)Math.Ceiling(Math.Min(int.MaxValue, Math.Max((double)cxz.request.CompletionTimeoutMilliseconds,
                        cxz.binaryStream.EstimatedDurationMilliseconds * 1.5 + 30000))),
                TriggerTimeoutMilliseconds = cxz.request.TriggerTimeoutMilliseconds,
                WaitForTrigger = !completedFirstRun && (cxz.request.WaitForTrigger || cxz.request.StartInput != 0),
                RequireValidCorrection = true,
                ReadOnlyObserverAsync = cxz.request.ReadOnlyObserverAsync,
                InputSafetyCheck = cxz.request.InputSafetyCheck is null ? null : bits => cxz.cxp(bits, false, null),
            };
            // The per-record hook is attached only when a preview jump, calibration focus or split
            // powers needs positioning before upload.
            if (lastPreviewJump >= 0 || calibrationFocus != null || splitPowers)
                options.BeforeFirstRecord = BeforeFirstRecordAsync;
            options.BeforeFirstStart = async token =>
            {
                // Pending safety failures stop the start before anything is written to the board.
                if (cxz.safetyFailures.HasFailures) throw cxz.safetyFailures.CreateException();
                cxz.binaryStream?.ValidateHeader(cxz.request.Trace);
                cxz.audit?.Write("before_first_start", null);
                if (token.IsCancellationRequested) throw new CC3DHostPreStartCanceledException(token);
                if (useAppliedCorrection)
                    CC3DAppliedCorrection.Require(cxz.request.DevicePath, cxz.request.DeviceCorrectionGridPlan, firmwareVersion);
                EnsureCurrentOperationLease(cxz.operationLease, cxz.capability, token);
                // Only the first analog batch checks the calibration start position; later batches
                // skip it.
                if (calibrationFocus != null && analogBatchIndex == 0)
                {
                    var observed = await ReadOpticalCommandPositionAsync(cxz.transport, token).ConfigureAwait(false);
                    cxz.framesWritten++;
                    var initial = calibrationFocus.InitialCommandPosition;
                    if (observed.X != initial.X || observed.Y != initial.Y || observed.Z != initial.Z)
                        throw new CC3DHostPreStartRejectedException("校正试刻准备期间的振镜命令坐标已改变，本次未启动。 / Calibration command position changed before start.");
                }
                if (cxz.request.RepeatCopies.HasValue && analogBatchIndex == 0)
                {
                    var origin = new CC3DEncodedPosition(cxz.request.Trace!.InitialXDac, cxz.request.Trace.InitialYDac,
                        cxz.request.Trace.InitialZDac);
                    await MoveDarkPositionAsync(cxz.transport, origin, cxz.request.Trace.RuntimeDeviceCorrectionGrid,
                        cxz.request.CanReturnOrigin ?? (() => true), cxz.audit, "continuous_initial_position", token,
                        false, false).ConfigureAwait(false);
                    cxz.initialPositionConfirmed = true;
                    // Safety failures are checked again because the dark move may have recorded
                    // new ones.
                    if (cxz.safetyFailures.HasFailures) throw cxz.safetyFailures.CreateException();
                }
                // On later split-power runs the IO gate is rewritten with 0 as the start input,
                // matching WaitForTrigger being off after the first run.
                if (splitPowers && completedFirstRun)
                    cxz.framesWritten += await WriteAsync(cxz.transport,
                        CC3DListProtocol.SetIoGate(0, cxz.request.StopInput, cxz.request.IoGateFlags), token).ConfigureAwait(false);
                // The attempt flag and the owner are set before the write, so a failed write still
                // leaves a record of the attempt; the owner is only changed under _activeGate.
                cxz.polygonConfigurationAttempted = true;
                lock (cxz.cxk._activeGate) cxz.cxk._polygonConfigurationOwner = cxz.stop;
                cxz.framesWritten += await ConfigurePolygonDelayAsync(cxz.transport, activePolygonDelay, token).ConfigureAwait(false);
                cxz.audit?.Write("polygon_delay_configured", new
                {
                    microseconds = activePolygonDelay, mode = activePolygonDelay == 0 ? 0 : 2, physicalOutputVerified = false,
                });
                if (cxz.effectiveMode == CC3DExecutionMode.Mark)
                {
                    cxz.framesWritten += await WriteAsync(cxz.transport, Frame(CC3DOpcode.LaserSetFpk,
                        W().U32(cxz.request.FirstPulseSuppressionMicroseconds).U32(0u)), token).ConfigureAwait(false);
                    cxz.audit?.Write("first_pulse_suppression_write_completed", new
                    {
                        microseconds = cxz.request.FirstPulseSuppressionMicroseconds, opcode = "0xB3",
                        evidence = "USB_WRITE_API_COMPLETED", physicalOutputVerified = false,
                    });
                    if (fiberTimingFrame is not null)
                        cxz.framesWritten += await WriteAsync(cxz.transport, fiberTimingFrame, token).ConfigureAwait(false);
                    if (cxz.analog is not null)
                        cxz.framesWritten += await WriteAnalogPairAsync(cxz.transport, cxz.analog.Code(2, analogPower),
                            cxz.analog.Code(3, analogPower), token).ConfigureAwait(false);
                    // Bit 0 of the requested laser mode flags is always cleared before the flags
                    // are used or sent, so it never reaches the board from this path.
                    uint modeFlags = cxz.request.LaserModeFlags & ~1u;
                    // The UV bit combined with a value of 1 or 2 in bits 9-10 needs an extra
                    // timing write before the mode is set; any other combination skips it.
                    if ((modeFlags & UvModeBit) != 0 && (modeFlags >> 9 & 3u) is 1u or 2u)
                    {
                        // Bytes 2 to 9 of the first timing frame are re-sent under 0xB1. First
                        // throws when no opcode 8 statement exists, so a non-streaming trace must
                        // carry one.
                        byte[] timing = cxz.binaryStream is not null ? cxz.binaryStream.FirstTimingFrame
                            : executionTrace.Statements.First(s => s.Opcode == 8).CopyFrame();
                        cxz.framesWritten += await WriteAsync(cxz.transport,
                            CC3DFrameCodec.EncodeRequest((byte)0xB1, timing.AsSpan(2, 8).ToArray()), token).ConfigureAwait(false);
                    }
                    // The 32-bit flags go out low byte first.
                    cxz.framesWritten += await WriteAsync(cxz.transport, Frame(CC3DOpcode.LaserSetMode,
                        W().U8((byte)modeFlags).U8((byte)(modeFlags >> 8)).U8((byte)(modeFlags >> 16)).U8((byte)(modeFlags >> 24))),
                        token).ConfigureAwait(false);
                }
                else
                {
                    bool builtinPointer = !cxz.forceDark && cxz.request.UseBuiltinFiberRedLight;
                    if (builtinPointer)
                        cxz.framesWritten += await WriteAsync(cxz.transport, PreviewModeFrame(18u), token).ConfigureAwait(false);
                    // Dark runs and the built-in pointer send 0; only a lit preview without it
                    // sends 1, which the audit records as an external guide.
                    cxz.framesWritten += await WriteAsync(cxz.transport, Frame((CC3DOpcode)0xEB,
                        W().I16(cxz.forceDark || builtinPointer ? (short)0 : (short)1)), token).ConfigureAwait(false);
                    cxz.audit?.Write("preview_pointer_configured", new
                    {
                        builtinPointer, modeFlags = builtinPointer ? "0x00000012" : "0x00000000", mainLaser = false,
                        externalGuide = !cxz.forceDark && !builtinPointer, physicalOutputVerified = false,
                    });
                }
                cxz.framesWritten += await WriteAsync(cxz.transport, Frame(CC3DOpcode.GalvoScanEnable, W().U16(1)), token)
                    .ConfigureAwait(false);
                cxz.audit?.Write("galvo_scan_enable_api_completed", null);
                var status = await RequireCorrectionActiveAfterCommitAsync(cxz.transport, cxz.audit, token, afterWrite: true)
                    .ConfigureAwait(false);
                // The correction check is counted as two frames, a request and its reply.
                cxz.framesWritten += 2;
                cxz.request.SummaryStatusObserved?.Invoke(status);
                // The barrier runs only until a start has been fully prepared.
                if (!cxz.firstStartPrepared && cxz.request.BeforeFirstStartBarrierAsync is not null)
                    await cxz.request.BeforeFirstStartBarrierAsync(token).ConfigureAwait(false);
                // Cancellation, connection and lease are checked again because the barrier can
                // wait for an arbitrary time.
                if (token.IsCancellationRequested) throw new CC3DHostPreStartCanceledException(token);
                CC3DStartRecovery.ForLease(cxz.operationLease, cxz.request.DevicePath)?.EnsureConnectionCurrent();
                EnsureCurrentOperationLease(cxz.operationLease, cxz.capability, token);
                if (cxz.request.InputSafetyCheck is not null)
                {
                    byte[] response = await ExchangeAsync(cxz.transport, Frame(CC3DOpcode.ReadIo, W().U16(0)), token)
                        .ConfigureAwait(false);
                    var body = CC3DFrameCodec.DecodeStandardResponse(CC3DOpcode.ReadIo, response, response.Length);
                    // The reply must be 6 bytes with a 4-byte body; only the low 16 bits of the
                    // snapshot are passed on.
                    if (response.Length != 6 || body.Length != 4)
                        throw new CC3DProtocolException("CC3D input response must contain exactly one 32-bit input snapshot.");
                    cxz.cxp((ushort)CC3DBigEndian.ReadUInt32(body.Span), true, response);
                    cxz.framesWritten++;
                }
                if (cxz.concurrentRotary)
                {
                    await RequireRotaryOutputCountAsync(cxz.transport,
                        cxz.request.ConcurrentRotaryMotion!.ExpectedInitialOutputPulseCount, cxz.audit,
                        "rotary_pre_start_output_count", token).ConfigureAwait(false);
                    cxz.framesWritten += 2;
                }
                // firstStartPrepared is set only after every check passes, so a failed start runs
                // the barrier again.
                if (cxz.safetyFailures.HasFailures) throw cxz.safetyFailures.CreateException();
                cxz.firstStartPrepared = true;
            };
            return options;
        }

        /// <summary>
        /// Logs a start only when the start count or the power batch changes; progress with no
        /// start requests is never logged, while status is always forwarded.
        /// </summary>
        internal void ObserveProgress(CC3DListProgress progress)
        {
            if (progress.StartRequests > 0
                && (observedListStarts != progress.StartRequests || observedPowerBatch != analogBatchIndex))
            {
                observedListStarts = progress.StartRequests;
                observedPowerBatch = analogBatchIndex;
                cxz.audit?.Write("list_execution_start_observed", new
                {
                    progress.StartRequests, progress.FramesWritten, progress.FreeRecords, progress.CompletedCopies,
                    analogBatchIndex, splitPowers, cxz.request.RepeatCopies,
                });
            }
            cxz.request.SummaryStatusObserved?.Invoke(progress.Status);
        }

        internal async Task BeforeFirstRecordAsync(CancellationToken token)
        {
            var scope = new mk { cyi = this, token = token };
            EnsureCurrentOperationLease(cxz.operationLease, cxz.capability, token);
            // The preview branch moves to the last preview jump and returns, skipping the origin
            // binding below.
            if (lastPreviewJump >= 0)
            {
                if (cxz.safetyFailures.HasFailures) throw cxz.safetyFailures.CreateException();
                if (useAppliedCorrection)
                    CC3DAppliedCorrection.Require(cxz.request.DevicePath, cxz.request.DeviceCorrectionGridPlan, firmwareVersion);
                Func<ushort, bool>? inputCheck = cxz.request.InputSafetyCheck is null ? null
                    : inputs => cxz.cxp(inputs, true, null);
                await CheckIdleRecoveryInputsAsync(cxz.transport, cxz.operationLease, inputCheck, scope.cyj, token, null)
                    .ConfigureAwait(false);
                var statement = executionTrace.Statements[lastPreviewJump];
                // With PreviewXyOnly, Z is sent as 0; X and Y, and Z otherwise, must be present on
                // the statement.
                var position = new CC3DEncodedPosition(statement.XDac!.Value, statement.YDac!.Value,
                    cxz.request.PreviewXyOnly ? (short)0 : statement.ZDac!.Value);
                await MoveDarkPositionAsync(cxz.transport, position, executionTrace.RuntimeDeviceCorrectionGrid, scope.cyk,
                    cxz.audit, cxz.request.PreviewXyOnly ? "preview_initial_xy" : "preview_initial_xyz", token,
                    cxz.request.PreviewXyOnly, true).ConfigureAwait(false);
                cxz.initialPositionConfirmed = true;
                return;
            }
            var current = await ReadOpticalCommandPositionAsync(cxz.transport, token).ConfigureAwait(false);
            cxz.framesWritten++;
            // Outside the first calibration batch the expected position is the one just read, so
            // this check can only fail for that batch.
            var expected = calibrationFocus != null && analogBatchIndex == 0 ? calibrationFocus.InitialCommandPosition : current;
            if (current.X != expected.X || current.Y != expected.Y || current.Z != expected.Z)
                throw new CC3DHostPreStartRejectedException("校正试刻准备期间的振镜命令坐标已改变，本次未上传图案。");
            // The current position is written back and read again so the list starts from a
            // confirmed command position.
            cxz.framesWritten += await WriteAsync(cxz.transport,
                Frame(CC3DOpcode.GotoXYZ, W().I16(current.X).I16(current.Y).I16(current.Z)), token).ConfigureAwait(false);
            var confirmed = await ReadOpticalCommandPositionAsync(cxz.transport, token).ConfigureAwait(false);
            cxz.framesWritten++;
            if (confirmed.X != current.X || confirmed.Y != current.Y || confirmed.Z != current.Z)
                throw new CC3DHostPreStartRejectedException("振镜列表起点同步未确认，本次未上传图案。");
            cxz.audit?.Write("calibration_focus_list_origin_bound", new
            {
                current, confirmed, mainLaser = false, source = "A1 pre-COR command position", physicalOutputVerified = false,
            });
        }
    }
}
