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
            if(cxz.safetyFailures.HasFailures)throw cxz.safetyFailures.CreateException();
            cxz.binaryStream?.ValidateHeader(cxz.request.Trace);
            cxz.audit?.Write("before_first_start",null,null);
            if(token.IsCancellationRequested)throw new CC3DHostPreStartCanceledException(token);
            if(useAppliedCorrection)CC3DAppliedCorrection.Require(cxz.request.DevicePath,cxz.request.DeviceCorrectionGridPlan,firmwareVersion);
            EnsureCurrentOperationLease(cxz.operationLease,cxz.capability,token);
            if(calibrationFocus!=null&&analogBatchIndex==0)
            {
                var position=await ReadOpticalCommandPositionAsync(cxz.transport,token).ConfigureAwait(false);
                cxz.framesWritten++;
                var initial=calibrationFocus.InitialCommandPosition;
                // Any change on X, Y or Z rejects the start before the laser is configured.
                if(position.X!=initial.X||position.Y!=initial.Y||position.Z!=initial.Z)
                    throw new CC3DHostPreStartRejectedException("校正试刻准备期间的振镜命令坐标已改变，本次未启动。 / Calibration command position changed before start.");
            }
            if(cxz.request.RepeatCopies.HasValue&&analogBatchIndex==0)
            {
                var initialPosition=new CC3DEncodedPosition(cxz.request.Trace.InitialXDac,cxz.request.Trace.InitialYDac,cxz.request.Trace.InitialZDac,null,null);
                // A missing CanReturnOrigin is treated as always allowing the return.
                await MoveDarkPositionAsync(cxz.transport,initialPosition,cxz.request.Trace.RuntimeDeviceCorrectionGrid,cxz.request.CanReturnOrigin??(()=>true),cxz.audit,"continuous_initial_position",token,false,false).ConfigureAwait(false);
                cxz.initialPositionConfirmed=true;
                if(cxz.safetyFailures.HasFailures)throw cxz.safetyFailures.CreateException();
            }
            if(splitPowers&&completedFirstRun)
                cxz.framesWritten+=await WriteAsync(cxz.transport,CC3DListProtocol.SetIoGate(0,cxz.request.StopInput,cxz.request.IoGateFlags),token).ConfigureAwait(false);
            cxz.polygonConfigurationAttempted=true;
            // The polygon configuration owner is recorded under _activeGate before the delay
            // write, so a failed write still leaves it and the attempted flag set.
            lock(cxz.executor._activeGate){cxz.executor._polygonConfigurationOwner=cxz.stop;}
            cxz.framesWritten+=await ConfigurePolygonDelayAsync(cxz.transport,activePolygonDelay,token).ConfigureAwait(false);
            // The audit mode is 0 for a zero delay and 2 otherwise.
            cxz.audit?.Write("polygon_delay_configured",new{microseconds=activePolygonDelay,mode=activePolygonDelay==0?0:2,physicalOutputVerified=false},null);
            if(cxz.effectiveMode==CC3DExecutionMode.Mark)
            {
                cxz.framesWritten+=await WriteAsync(cxz.transport,Frame(CC3DOpcode.LaserSetFpk,W().U32(cxz.request.FirstPulseSuppressionMicroseconds).U32(0u)),token).ConfigureAwait(false);
                cxz.audit?.Write("first_pulse_suppression_write_completed",new{microseconds=cxz.request.FirstPulseSuppressionMicroseconds,opcode="0xB3",evidence="USB_WRITE_API_COMPLETED",physicalOutputVerified=false},null);
                if(fiberTimingFrame!=null)cxz.framesWritten+=await WriteAsync(cxz.transport,fiberTimingFrame,token).ConfigureAwait(false);
                if(cxz.analog!=null)cxz.framesWritten+=await WriteAnalogPairAsync(cxz.transport,cxz.analog.Code(2,analogPower),cxz.analog.Code(3,analogPower),token).ConfigureAwait(false);
                // Bit 0 is never sent in the mode frame.
                uint modeFlags=cxz.request.LaserModeFlags&~1u;
                // Pulse timing is needed only when the UV bit is set and bits 9–10 hold 1 or 2.
                // For example, 0x400 gives (0x400>>9)&3 = 2.
                bool pulseTiming=(modeFlags&UvModeBit)!=0u&&(modeFlags>>9&3u)is 1u or 2u;
                if(pulseTiming)
                {
                    // First throws if the trace has no opcode 8 statement. Bytes 2 to 9 of that
                    // frame are resent as the 0xB1 payload.
                    byte[] timing=cxz.binaryStream!=null?cxz.binaryStream.FirstTimingFrame:executionTrace.Statements.First(s=>s.Opcode==8).CopyFrame();
                    cxz.framesWritten+=await WriteAsync(cxz.transport,CC3DFrameCodec.EncodeRequest(0xB1,timing.AsSpan(2,8).ToArray()),token).ConfigureAwait(false);
                }
                // The flags are sent least significant byte first. For example, 0x00000412 goes
                // out as 12 04 00 00.
                cxz.framesWritten+=await WriteAsync(cxz.transport,Frame(CC3DOpcode.LaserSetMode,W().U8((byte)modeFlags).U8((byte)(modeFlags>>8)).U8((byte)(modeFlags>>16)).U8((byte)(modeFlags>>24))),token).ConfigureAwait(false);
            }
            else
            {
                bool builtinPointer=!cxz.forceDark&&cxz.request.UseBuiltinFiberRedLight;
                if(builtinPointer)cxz.framesWritten+=await WriteAsync(cxz.transport,PreviewModeFrame(18u),token).ConfigureAwait(false);
                // 0xEB gets 0 when forced dark or when the built-in pointer is used, and 1
                // otherwise.
                cxz.framesWritten+=await WriteAsync(cxz.transport,Frame((CC3DOpcode)0xEB,W().I16(cxz.forceDark||builtinPointer?(short)0:(short)1)),token).ConfigureAwait(false);
                cxz.audit?.Write("preview_pointer_configured",new{builtinPointer,modeFlags=builtinPointer?"0x00000012":"0x00000000",mainLaser=false,externalGuide=!cxz.forceDark&&!builtinPointer,physicalOutputVerified=false},null);
            }
            cxz.framesWritten+=await WriteAsync(cxz.transport,Frame(CC3DOpcode.GalvoScanEnable,W().U16(1)),token).ConfigureAwait(false);
            cxz.audit?.Write("galvo_scan_enable_api_completed",null,null);
            var status=await RequireCorrectionActiveAfterCommitAsync(cxz.transport,cxz.audit,token,true,false).ConfigureAwait(false);
            // The status check counts as two frames.
            cxz.framesWritten+=2;
            cxz.request.SummaryStatusObserved?.Invoke(status);
            if(!cxz.firstStartPrepared&&cxz.request.BeforeFirstStartBarrierAsync!=null)
                await cxz.request.BeforeFirstStartBarrierAsync(token).ConfigureAwait(false);
            // The barrier awaits outside code, so cancellation and the lease are checked again
            // before starting.
            if(token.IsCancellationRequested)throw new CC3DHostPreStartCanceledException(token);
            CC3DStartRecovery.ForLease(cxz.operationLease,cxz.request.DevicePath)?.EnsureConnectionCurrent();
            EnsureCurrentOperationLease(cxz.operationLease,cxz.capability,token);
            if(cxz.request.InputSafetyCheck!=null)
            {
                byte[] response=await ExchangeAsync(cxz.transport,Frame(CC3DOpcode.ReadIo,W().U16(0)),token).ConfigureAwait(false);
                var payload=CC3DFrameCodec.DecodeStandardResponse(CC3DOpcode.ReadIo,response,response.Length);
                // Only the low 16 bits of the input word are checked. For example, 0x00010003
                // becomes 0x0003.
                if(response.Length!=6||payload.Length!=4)throw new CC3DProtocolException("CC3D input response must contain exactly one 32-bit input snapshot.");
                cxz.CheckInputSafety((ushort)CC3DBigEndian.ReadUInt32(payload.Span),true,response);
                cxz.framesWritten++;
            }
            if(cxz.concurrentRotary)
            {
                await RequireRotaryOutputCountAsync(cxz.transport,cxz.request.ConcurrentRotaryMotion.ExpectedInitialOutputPulseCount,cxz.audit,"rotary_pre_start_output_count",token).ConfigureAwait(false);
                cxz.framesWritten+=2;
            }
            // Safety failures can be recorded during the steps above, so they are checked once
            // more as the last step.
            if(cxz.safetyFailures.HasFailures)throw cxz.safetyFailures.CreateException();
            // After this, the first-start barrier is never invoked again for this scope.
            cxz.firstStartPrepared=true;
        }
        internal async Task<CC3DListRunResult> RunPolygonRunsAsync()
        {var frames=0L;var usb=0L;var written=0L;var submitted=0L;var copies=0L;var starts=0
            ;long target=cxz.request.RepeatCopies??(cxz.request.ListMode==CC3DListMode.Loop?0:1);
            do
            {analogBatchIndex=0;
                while(analogBatchIndex<settingRuns.Count)
                {cxz.cancellationToken.ThrowIfCancellationRequested();
                    var run=settingRuns[analogBatchIndex];
                    // PrepareStartAsync writes the analog power codes and polygon delay from these
                    // fields, so they must be set before RunAsync.
                    analogPower=run.PowerPercent;
                    activePolygonDelay=run.Microseconds;
                    var result=await cxz.listSession.RunAsync(run.Commands,PreviousEpoch(),
                        cxz.cancellationToken).ConfigureAwait(false);
                    // An incomplete run throws, so the copy is not counted or reported.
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
                cxz.request.CopyCompleted?.Invoke(copies);
            }while(target==0||copies<target);
            return new CC3DListRunResult(frames,written,submitted,starts,true){
                UsbFramesWritten=usb,CompletedCopies=copies};
        }
        internal async Task<CC3DListRunResult> RunBinaryPolygonAsync()
        {IAsyncEnumerable<CC3DListBinaryBlock> blocks=cxz.binaryStream!.ReadBlocks(cxz.cancellationToken);
            bool fullProducerChecked=false;int finalTimeout=0;
            if(!cxz.request.StartDuringCompilation)
            {
                // Without start-during-compilation, all blocks are buffered and replayed. The
                // record count is overflow-checked and capped at 500000 before anything is sent.
                var all=new List<CC3DListBinaryBlock>();var records=0;
                await foreach(var block in blocks.WithCancellation(cxz.cancellationToken).ConfigureAwait(false))
                {records=checked(records+block.RecordCount);if(records>500000)throw new InvalidDataException("Binary LIST exceeds the x86 completion-first job budget.");all.Add(block);}
                finalTimeout=await cxz.FinalTimeoutMillisecondsAsync(cxz.cancellationToken).ConfigureAwait(false);fullProducerChecked=true;
                blocks=CC3DPolygonBinaryRuns.ReplayValidated(all,cxz.cancellationToken);
            }
            await using var runs=new CC3DPolygonBinaryRuns(blocks,fiberTimingFrame!=null,cxz.cancellationToken);
            long frames=0,usb=0,written=0,submitted=0;int starts=0;
            while(await runs.MoveNextRunAsync().ConfigureAwait(false))
            {activePolygonDelay=runs.Microseconds;
                var one=await cxz.listSession.RunBlocksAsync(runs.ReadCurrentRun(),PreviousEpoch(),false,async token=>
                {
                    // The current run must be read to its end before a completion timeout is given
                    // for it.
                    runs.RequireCurrentRunEof();
                    if(runs.IsLastRun&&!fullProducerChecked){finalTimeout=await cxz.FinalTimeoutMillisecondsAsync(token).ConfigureAwait(false);fullProducerChecked=true;}
                    // When the producer has not been fully checked yet, the timeout is the larger
                    // of the configured completion timeout and 1.5 times the estimated duration
                    // plus 30000 ms, capped at int.MaxValue and rounded up. For example, an
                    // estimate of 20000 ms with 40000 configured gives 60000.
                    return fullProducerChecked?finalTimeout:(int)Math.Ceiling(Math.Min(int.MaxValue,Math.Max((double)cxz.request.CompletionTimeoutMilliseconds,cxz.binaryStream.EstimatedDurationMilliseconds*1.5+30000d)));
                },cxz.cancellationToken).ConfigureAwait(false);
                if(!one.Completed)throw new InvalidDataException("A Polygon binary run did not complete.");
                completedFirstRun=true;
                frames+=one.FramesWritten;usb+=one.UsbFramesWritten;written+=one.RecordsWritten;submitted+=one.RecordsSubmitted;starts+=one.StartRequests;analogBatchIndex++;}
            // If no run was marked last, for example when there were no runs, the final check is
            // still awaited and its value is discarded.
            if(!fullProducerChecked)_=await cxz.FinalTimeoutMillisecondsAsync(cxz.cancellationToken).ConfigureAwait(false);
            // The binary path always reports exactly one copy.
            cxz.request.CopyCompleted?.Invoke(1);return new CC3DListRunResult(frames,written,submitted,starts,true){UsbFramesWritten=usb,CompletedCopies=1};
        }
    }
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
    private sealed class PolygonRecoveryGuard
    {
        public CancellationToken token;
        public PolygonRunScope scope;
        internal void EnsureOperationCurrent()
        {
            scope.cxz.executor.EnsureRecoveryNotStopped(scope.cxz.stop,token);
            EnsureCurrentOperationLease(scope.cxz.operationLease,scope.cxz.capability,token);
        }
        /// <summary>
        /// This returns true or throws. It never returns false.
        /// </summary>
        internal bool IsOperationCurrent(){EnsureOperationCurrent();return true;}
    }
    private sealed class OriginReturnInvocation
    {
        public CC3DHardwareExecutor executor;
        public BetweenSubmissionOriginReturn context;
        public CancellationTokenSource stop;
        internal Task<bool> RunAsync()=>executor.RunBetweenSubmissionOriginReturnAsync(context,stop);
    }
    private sealed class InputWaitInvocation
    {
        public CC3DHardwareExecutor executor;
        public CC3DInputWaitRequest request;
        public IDisposable operationLease;
        public TELVIBEX.Common.LaserOperationCapability capability;
        public CancellationTokenSource stop;
        internal Task<ushort?> RunAsync()=>executor.RunInputAsync(operationLease,capability,stop,request);
    }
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
        /// This returns true or throws. It never returns false.
        /// </summary>
        internal bool IsReturnAllowed(){EnsureReturnAllowed(stop.Token);return true;}
    }
    private sealed partial class OpticalCaptureLaneScope
    {
        public CancellationToken ct;
        public CancellationToken revoked;
        public CC3DHardwareExecutor executor;
        public CC3DOpticalCaptureRequest request;
        public IDisposable operationLease;
    }
}
