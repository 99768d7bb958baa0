/*
 * Prepares and drives CC3D polygon list runs, and defines small guard and invocation holders that
 * carry state into deferred checks. PrepareStartAsync performs the checks and device writes needed
 * before a list start, using the run's power and delay in analogPower and activePolygonDelay.
 * RunPolygonRunsAsync sets those fields from each settings run, and RunBinaryPolygonAsync sets the
 * delay from the streamed binary runs. The guard classes throw when the operation lease, stop
 * state or return conditions are no longer current. Their Is* methods wrap that check as a
 * predicate that returns true or throws.
 */
namespace TELVIBEX.Laser.Protocol.CC3D;
using CyUSB;
using System;using System.Buffers.Binary;using System.Collections.Concurrent;using System.Collections.Generic;using System.Globalization;
using System.IO;using System.Linq;using System.Runtime.ExceptionServices;
using System.Security.Cryptography;using System.Text;using System.Text.Json;using System.Threading;using System.Threading.Channels;
using System.Threading.Tasks;
using TELVIBEX.Core.Laser;using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Common;using TELVIBEX.Resources;
internal sealed partial class CC3DHardwareExecutor : IDisposable
{
    private sealed partial class PolygonRunScope
    {
        internal async Task PrepareStartAsync(CancellationToken token)
        {
            // Fails before any device traffic if safety failures were already recorded by earlier
            // steps.
            if(execution.safetyFailures.HasFailures)throw execution.safetyFailures.CreateException();
            execution.binaryStream?.ValidateHeader(execution.request.Trace);
            execution.audit?.Write("before_first_start",null,null);
            if(token.IsCancellationRequested)throw new CC3DHostPreStartCanceledException(token);
            if(useAppliedCorrection)CC3DAppliedCorrection.Require(execution.request.DevicePath,execution.request.DeviceCorrectionGridPlan,firmwareVersion);
            EnsureCurrentOperationLease(execution.operationLease,execution.capability,token);
            // The position check runs only when analogBatchIndex is zero, which
            // RunPolygonRunsAsync sets at the start of each copy. It counts the position read as
            // one written frame, then refuses to start if any axis differs from the calibration's
            // initial command position.
            if(calibrationFocus!=null&&analogBatchIndex==0)
            {
                var position=await ReadOpticalCommandPositionAsync(execution.transport,token).ConfigureAwait(false);
                execution.framesWritten++;
                var initial=calibrationFocus.InitialCommandPosition;
                if(position.X!=initial.X||position.Y!=initial.Y||position.Z!=initial.Z)
                    throw new CC3DHostPreStartRejectedException("校正试刻准备期间的振镜命令坐标已改变，本次未启动。 / Calibration command position changed before start.");
            }
            if(execution.request.RepeatCopies.HasValue&&analogBatchIndex==0)
            {
                var initialPosition=new CC3DEncodedPosition(execution.request.Trace.InitialXDac,execution.request.Trace.InitialYDac,execution.request.Trace.InitialZDac,null,null);
                // With no CanReturnOrigin callback, the dark move is always allowed. After it
                // succeeds, safety failures are checked again because the move may have recorded
                // some.
                await MoveDarkPositionAsync(execution.transport,initialPosition,execution.request.Trace.RuntimeDeviceCorrectionGrid,execution.request.CanReturnOrigin??(()=>true),execution.audit,"continuous_initial_position",token,false,false).ConfigureAwait(false);
                execution.initialPositionConfirmed=true;
                if(execution.safetyFailures.HasFailures)throw execution.safetyFailures.CreateException();
            }
            // Before every settings run after the first, the IO gate is rewritten with a zero
            // first argument when powers are split across runs.
            if(splitPowers&&completedFirstRun)
                execution.framesWritten+=await WriteAsync(execution.transport,CC3DListProtocol.SetIoGate(0,execution.request.StopInput,execution.request.IoGateFlags),token).ConfigureAwait(false);
            execution.polygonConfigurationAttempted=true;
            // Records this execution's stop source as the polygon configuration owner under the
            // executor's gate. The attempted flag is set first, so it is already true if the delay
            // write below throws.
            lock(execution.executor._activeGate){execution.executor._polygonConfigurationOwner=execution.stop;}
            execution.framesWritten+=await ConfigurePolygonDelayAsync(execution.transport,activePolygonDelay,token).ConfigureAwait(false);
            // The audit reports mode 0 for a zero delay and mode 2 otherwise.
            execution.audit?.Write("polygon_delay_configured",new{microseconds=activePolygonDelay,mode=activePolygonDelay==0?0:2,physicalOutputVerified=false},null);
            if(execution.effectiveMode==CC3DExecutionMode.Mark)
            {
                execution.framesWritten+=await WriteAsync(execution.transport,Frame(CC3DOpcode.LaserSetFpk,W().U32(execution.request.FirstPulseSuppressionMicroseconds).U32(0u)),token).ConfigureAwait(false);
                execution.audit?.Write("first_pulse_suppression_write_completed",new{microseconds=execution.request.FirstPulseSuppressionMicroseconds,opcode="0xB3",evidence="USB_WRITE_API_COMPLETED",physicalOutputVerified=false},null);
                if(fiberTimingFrame!=null)execution.framesWritten+=await WriteAsync(execution.transport,fiberTimingFrame,token).ConfigureAwait(false);
                if(execution.analog!=null)execution.framesWritten+=await WriteAnalogPairAsync(execution.transport,execution.analog.Code(2,analogPower),execution.analog.Code(3,analogPower),token).ConfigureAwait(false);
                // Bit 0 of the requested mode flags is cleared before they are used for the timing
                // test and the mode write.
                uint modeFlags=execution.request.LaserModeFlags&~1u;
                // Pulse timing needs UvModeBit set and a value of 1 or 2 in bits 9–10. For
                // example, with 0x200 present, (flags>>9)&3 is 1.
                bool pulseTiming=(modeFlags&UvModeBit)!=0u&&(modeFlags>>9&3u)is 1u or 2u;
                if(pulseTiming)
                {
                    // The timing source is the binary stream's first timing frame when one exists;
                    // otherwise it is the first trace statement with opcode 8. Eight bytes from
                    // offset 2 are re-encoded as a 0xB1 request.
                    byte[] timing=execution.binaryStream!=null?execution.binaryStream.FirstTimingFrame:executionTrace.Statements.First(s=>s.Opcode==8).CopyFrame();
                    execution.framesWritten+=await WriteAsync(execution.transport,CC3DFrameCodec.EncodeRequest(0xB1,timing.AsSpan(2,8).ToArray()),token).ConfigureAwait(false);
                }
                // Sends the 32-bit flags low byte first. For 0x00000412 the bytes are 12, 04, 00,
                // 00.
                execution.framesWritten+=await WriteAsync(execution.transport,Frame(CC3DOpcode.LaserSetMode,W().U8((byte)modeFlags).U8((byte)(modeFlags>>8)).U8((byte)(modeFlags>>16)).U8((byte)(modeFlags>>24))),token).ConfigureAwait(false);
            }
            else
            {
                bool builtinPointer=!execution.forceDark&&execution.request.UseBuiltinFiberRedLight;
                if(builtinPointer)execution.framesWritten+=await WriteAsync(execution.transport,PreviewModeFrame(18u),token).ConfigureAwait(false);
                // Writes 0 when forced dark or using the built-in pointer, and 1 otherwise. The
                // audit logs that 1 case as an external guide.
                execution.framesWritten+=await WriteAsync(execution.transport,Frame((CC3DOpcode)0xEB,W().I16(execution.forceDark||builtinPointer?(short)0:(short)1)),token).ConfigureAwait(false);
                execution.audit?.Write("preview_pointer_configured",new{builtinPointer,modeFlags=builtinPointer?"0x00000012":"0x00000000",mainLaser=false,externalGuide=!execution.forceDark&&!builtinPointer,physicalOutputVerified=false},null);
            }
            execution.framesWritten+=await WriteAsync(execution.transport,Frame(CC3DOpcode.GalvoScanEnable,W().U16(1)),token).ConfigureAwait(false);
            execution.audit?.Write("galvo_scan_enable_api_completed",null,null);
            var status=await RequireCorrectionActiveAfterCommitAsync(execution.transport,execution.audit,token,true,false).ConfigureAwait(false);
            // Adds two frames for the correction-status exchange, whose helper returns no frame
            // count.
            execution.framesWritten+=2;
            execution.request.SummaryStatusObserved?.Invoke(status);
            // The barrier is awaited only before the first prepared start of this execution, not
            // before later runs or copies.
            if(!execution.firstStartPrepared&&execution.request.BeforeFirstStartBarrierAsync!=null)
                await execution.request.BeforeFirstStartBarrierAsync(token).ConfigureAwait(false);
            // The barrier may have waited, so cancellation, connection and lease are checked again
            // before the input and rotary checks.
            if(token.IsCancellationRequested)throw new CC3DHostPreStartCanceledException(token);
            CC3DStartRecovery.ForLease(execution.operationLease,execution.request.DevicePath)?.EnsureConnectionCurrent();
            EnsureCurrentOperationLease(execution.operationLease,execution.capability,token);
            if(execution.request.InputSafetyCheck!=null)
            {
                byte[] response=await ExchangeAsync(execution.transport,Frame(CC3DOpcode.ReadIo,W().U16(0)),token).ConfigureAwait(false);
                var payload=CC3DFrameCodec.DecodeStandardResponse(CC3DOpcode.ReadIo,response,response.Length);
                // The response must be 6 bytes carrying a 4-byte payload. The big-endian value is
                // cut to its low 16 bits; for example, 00 01 00 05 becomes 0x0005.
                if(response.Length!=6||payload.Length!=4)throw new CC3DProtocolException("CC3D input response must contain exactly one 32-bit input snapshot.");
                execution.CheckInputSafety((ushort)CC3DBigEndian.ReadUInt32(payload.Span),true,response);
                execution.framesWritten++;
            }
            if(execution.concurrentRotary)
            {
                await RequireRotaryOutputCountAsync(execution.transport,execution.request.ConcurrentRotaryMotion.ExpectedInitialOutputPulseCount,execution.audit,"rotary_pre_start_output_count",token).ConfigureAwait(false);
                execution.framesWritten+=2;
            }
            if(execution.safetyFailures.HasFailures)throw execution.safetyFailures.CreateException();
            // Marking the first start as prepared only after every check passed means a failed
            // preparation lets the barrier run again on the next attempt.
            execution.firstStartPrepared=true;
        }
        internal async Task<CC3DListRunResult> RunPolygonRunsAsync()
        {var frames=0L;var usb=0L;var written=0L;var submitted=0L;var copies=0L;var starts=0
            ;long target=execution.request.RepeatCopies??(execution.request.ListMode==CC3DListMode.Loop?0:1);
            do
            {analogBatchIndex=0;
                while(analogBatchIndex<settingRuns.Count)
                {execution.cancellationToken.ThrowIfCancellationRequested();
                    var run=settingRuns[analogBatchIndex];
                    // These fields are read by PrepareStartAsync for the analog pair and the
                    // polygon delay, so they must be set before the run starts.
                    analogPower=run.PowerPercent;
                    activePolygonDelay=run.Microseconds;
                    var result=await execution.listSession.RunAsync(run.Commands,PreviousEpoch(),
                        execution.cancellationToken).ConfigureAwait(false);
                    // Any incomplete run aborts the whole job, and the counts gathered so far are
                    // discarded.
                    if(!result.Completed)throw new InvalidDataException("A Polygon settings run did not complete.");
                    completedFirstRun=true;
                    frames+=result.FramesWritten;
                    usb+=result.UsbFramesWritten;
                    written+=result.RecordsWritten;
                    submitted+=result.RecordsSubmitted;
                    starts+=result.StartRequests;
                    analogBatchIndex++;
                }
                copies++;
                // Reports the number of completed copies, counting from 1, after all settings runs
                // of a copy have finished.
                execution.request.CopyCompleted?.Invoke(copies);
            }while(target==0||copies<target);
            return new CC3DListRunResult(frames,written,submitted,starts,true){
                UsbFramesWritten=usb,CompletedCopies=copies};
        }
        internal async Task<CC3DListRunResult> RunBinaryPolygonAsync()
        {IAsyncEnumerable<CC3DListBinaryBlock> blocks=execution.binaryStream!.ReadBlocks(execution.cancellationToken);
            bool fullProducerChecked=false;int finalTimeout=0;
            // Without start-during-compilation, every block is buffered first, with a checked
            // record sum capped at 500000. The final timeout is fetched once the producer has
            // finished, and the buffered blocks are replayed through validation.
            if(!execution.request.StartDuringCompilation)
            {
                var all=new List<CC3DListBinaryBlock>();var records=0;
                await foreach(var block in blocks.WithCancellation(execution.cancellationToken).ConfigureAwait(false))
                {records=checked(records+block.RecordCount);if(records>500000)throw new InvalidDataException("Binary LIST exceeds the x86 completion-first job budget.");all.Add(block);}
                finalTimeout=await execution.FinalTimeoutMillisecondsAsync(execution.cancellationToken).ConfigureAwait(false);fullProducerChecked=true;
                blocks=CC3DPolygonBinaryRuns.ReplayValidated(all,execution.cancellationToken);
            }
            await using var runs=new CC3DPolygonBinaryRuns(blocks,fiberTimingFrame!=null,execution.cancellationToken);
            long frames=0,usb=0,written=0,submitted=0;int starts=0;
            while(await runs.MoveNextRunAsync().ConfigureAwait(false))
            {activePolygonDelay=runs.Microseconds;
                var one=await execution.listSession.RunBlocksAsync(runs.ReadCurrentRun(),PreviousEpoch(),false,async token=>
                {
                    runs.RequireCurrentRunEof();
                    if(runs.IsLastRun&&!fullProducerChecked){finalTimeout=await execution.FinalTimeoutMillisecondsAsync(token).ConfigureAwait(false);fullProducerChecked=true;}
                    // Before the final timeout is known, the limit is the larger of the configured
                    // timeout and 1.5 times the estimate plus 30000 ms, capped at int.MaxValue.
                    // For example, an estimate of 20000 and a configured 45000 give 60000.
                    return fullProducerChecked?finalTimeout:(int)Math.Ceiling(Math.Min(int.MaxValue,Math.Max((double)execution.request.CompletionTimeoutMilliseconds,execution.binaryStream.EstimatedDurationMilliseconds*1.5+30000d)));
                },execution.cancellationToken).ConfigureAwait(false);
                if(!one.Completed)throw new InvalidDataException("A Polygon binary run did not complete.");
                completedFirstRun=true;
                // analogBatchIndex counts binary runs here; it is not reset at the start.
                frames+=one.FramesWritten;usb+=one.UsbFramesWritten;written+=one.RecordsWritten;submitted+=one.RecordsSubmitted;starts+=one.StartRequests;analogBatchIndex++;}
            // Makes sure the final-timeout call still happens when no run was flagged as last, for
            // example when there were no runs. Its value is not used.
            if(!fullProducerChecked)_=await execution.FinalTimeoutMillisecondsAsync(execution.cancellationToken).ConfigureAwait(false);
            // Binary runs always report exactly one completed copy.
            execution.request.CopyCompleted?.Invoke(1);return new CC3DListRunResult(frames,written,submitted,starts,true){UsbFramesWritten=usb,CompletedCopies=1};
        }
    }
    /// <summary>
    /// Holds a token and an execution scope for deferred checks. The check throws if recovery was
    /// stopped or the operation lease is no longer current.
    /// </summary>
    private sealed class ExecutionRecoveryGuard
    {
        public CancellationToken token;
        public ExecutionScope scope;
        internal void EnsureOperationCurrent()
        {
            scope.executor.EnsureRecoveryNotStopped(scope.stop,token);
            EnsureCurrentOperationLease(scope.operationLease,scope.capability,token);
        }
    }
    /// <summary>
    /// Performs the same checks as ExecutionRecoveryGuard, but reaches the executor, stop source,
    /// lease and capability through a polygon run scope.
    /// </summary>
    private sealed class PolygonRecoveryGuard
    {
        public CancellationToken token;
        public PolygonRunScope scope;
        internal void EnsureOperationCurrent()
        {
            scope.execution.executor.EnsureRecoveryNotStopped(scope.execution.stop,token);
            EnsureCurrentOperationLease(scope.execution.operationLease,scope.execution.capability,token);
        }
        /// <summary>
        /// Exposes the throwing check as a predicate: it returns true, or it throws.
        /// </summary>
        internal bool IsOperationCurrent(){EnsureOperationCurrent();return true;}
    }
    /// <summary>
    /// Captures the arguments for a later between-submission origin return, so it can run as a
    /// parameterless call.
    /// </summary>
    private sealed class OriginReturnInvocation
    {
        public CC3DHardwareExecutor executor;
        public BetweenSubmissionOriginReturn context;
        public CancellationTokenSource stop;
        internal Task<bool> RunAsync()=>executor.RunBetweenSubmissionOriginReturnAsync(context,stop);
    }
    /// <summary>
    /// Captures the lease, capability, stop source and request for a later input read, passed to
    /// RunInputAsync.
    /// </summary>
    private sealed class InputWaitInvocation
    {
        public CC3DHardwareExecutor executor;
        public CC3DInputWaitRequest request;
        public IDisposable operationLease;
        public TELVIBEX.Common.LaserOperationCapability capability;
        public CancellationTokenSource stop;
        internal Task<ushort?> RunAsync()=>executor.RunInputAsync(operationLease,capability,stop,request);
    }
    /// <summary>
    /// Allows an origin return only while the lease is current, the context's CanReturn callback
    /// agrees, and applied correction is still required for the device, plan and firmware.
    /// </summary>
    private sealed class OriginReturnGuard
    {
        public BetweenSubmissionOriginReturn context;
        public CancellationTokenSource stop;
        internal void EnsureReturnAllowed(CancellationToken token)
        {
            EnsureCurrentOperationLease(context.Lease,context.Capability,token);
            if(!context.CanReturn())throw new InvalidOperationException("The origin-return connection, calibration or interlock changed.");
            CC3DAppliedCorrection.Require(context.DevicePath,context.Plan,context.FirmwareVersion);
        }
        /// <summary>
        /// Uses the stop source's token and returns true, or throws when the return is not allowed.
        /// </summary>
        internal bool IsReturnAllowed(){EnsureReturnAllowed(stop.Token);return true;}
    }
    private sealed partial class OpticalCaptureLaneScope
    {
        public CancellationToken ct;
        /// <summary>
        /// Held alongside ct as a separate token. How each one is used is not visible here.
        /// </summary>
        public CancellationToken revoked;
        public CC3DHardwareExecutor executor;
        public CC3DOpticalCaptureRequest request;
        public IDisposable operationLease;
    }
}
