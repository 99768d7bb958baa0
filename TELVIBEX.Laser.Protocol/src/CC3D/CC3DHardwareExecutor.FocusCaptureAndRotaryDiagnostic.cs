/*
 * Captures the current optical command position as a focus plane, and runs a dark configuration
 * pass for the rotary axis. The capture path serializes on _runGate and publishes its transport
 * and stop source under _activeGate. It then opens the channel, drains early replies, checks
 * authorization, idle state and inputs, and reads the position twice, requiring both reads to
 * agree. Cleanup takes _shutdownGate, clears the active slots, disposes the transport and device
 * lock, and rethrows the first recorded failure. The rotary routine writes motor parameters for
 * axis 3, reads them back and compares them before auditing.
 */
namespace TELVIBEX.Laser.Protocol.CC3D;

using System;
using CyUSB;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Common;
using TELVIBEX.Resources;

internal sealed partial class CC3DHardwareExecutor:System.IDisposable{

async Task<CC3DEncodedPosition> CaptureFocusCommandConfiguredAsync(CC3DOpticalCaptureRequest request,IDisposable? lease,CancellationToken ct){
 await _runGate.WaitAsync(ct).ConfigureAwait(false);
 using var stop=CancellationTokenSource.CreateLinkedTokenSource(ct);
 OpticalPositionTransport? transport=null;
 CC3DFirmwareDeviceLock? deviceLock=null;
 Exception? failure=null;
 CC3DEncodedPosition position=default;
 void ThrowIfStopped(CancellationToken token)=>token.ThrowIfCancellationRequested();
 // Only the first exception is kept, so a later disposal error never hides the cause that ended
 // the capture.
 void RecordFailure(Exception ex)=>failure??=ex;
 try{
  try{
   ThrowIfStopped(stop.Token);
   ICC3DUsbTransport transportInstance=_transportFactory()??throw new InvalidOperationException("CC3D transport is unavailable.");
   transport=new OpticalPositionTransport(transportInstance,ThrowIfStopped,request.InputSafetyCheck,false);
   lock(_activeGate){
    _activeTransport=transport;
    _activeStop=stop;
    _activeListSession=null;
    _activeControlAllowed=false;
    _activeConcurrentRotary=false;
   }
   deviceLock=await CC3DFirmwareDeviceLock.AcquireAsync(request.DevicePath,TimeSpan.FromSeconds(2),stop.Token).ConfigureAwait(false);
   if(!await transport.OpenAsync(request.DevicePath,stop.Token).ConfigureAwait(false))
    throw new System.IO.IOException("Unable to open the selected CC3D optical capture channel.");
   await DrainInitialRepliesAsync(transport,stop.Token).ConfigureAwait(false);
   await RequireRuntimeAuthorizationAsync(transport,stop.Token).ConfigureAwait(false);
   await RequireIdleBeforeConfigurationAsync(transport,stop.Token).ConfigureAwait(false);
   await transport.CheckInputsAsync(stop.Token).ConfigureAwait(false);
   // Idle, inputs and position are checked a second time so that a command changing mid-capture is
   // caught.
   position=await ReadOpticalCommandPositionAsync(transport,stop.Token).ConfigureAwait(false);
   await RequireIdleBeforeConfigurationAsync(transport,stop.Token).ConfigureAwait(false);
   await transport.CheckInputsAsync(stop.Token).ConfigureAwait(false);
   var confirmed=await ReadOpticalCommandPositionAsync(transport,stop.Token).ConfigureAwait(false);
   // A value of 1200 on the first read and 1201 on the second fails the capture instead of
   // returning either one.
   if(position!=confirmed)throw new InvalidOperationException("The optical command changed while capturing the current focus plane.");
   ThrowIfStopped(stop.Token);
  }catch(Exception ex){RecordFailure(ex);}
 }finally{
  // CancellationToken.None makes cleanup wait for the gate even when the run was cancelled.
  await _shutdownGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
  try{
   // The slots are cleared only while they still hold this run's transport and stop source, so
   // state published by a later run is left alone.
   lock(_activeGate){if(_activeTransport==transport&&_activeStop==stop){_activeTransport=null;_activeStop=null;_activeListSession=null;_activeControlAllowed=false;_activeConcurrentRotary=false;}}
   try{transport?.Dispose();}catch(Exception ex){RecordFailure(ex);}
   try{deviceLock?.Dispose();}catch(Exception ex){RecordFailure(ex);}
  }finally{_shutdownGate.Release();_runGate.Release();}
 }
 // ExceptionDispatchInfo rethrows with the original stack trace rather than the one from this
 // line.
 if(failure!=null)ExceptionDispatchInfo.Capture(failure).Throw();
 // A cancellation requested after a successful capture still throws instead of returning the
 // position.
 ThrowIfStopped(stop.Token);
 return position;
}

static async System.Threading.Tasks.Task<int> RunConcurrentRotaryDiagnosticAsync(ICC3DUsbTransport transport,CC3DConcurrentRotaryMotionPlan plan,System.Threading.CancellationToken ct,CC3DMarkingAudit? audit=null){
 await RequireRotaryEngineIdleAsync(transport,ct).ConfigureAwait(false);
 const int axis=3;
 _=await WriteAsync(transport,Frame(CC3DOpcode.MotorParameters,W().I16(axis).U16(plan.AxisMode).I32(plan.AccelerationRaw).I32(plan.SpeedRaw).I32(plan.SoftRangePulses)),ct).ConfigureAwait(false);
 // The readback request carries only the axis number.
 var accepted=await ExchangeAsync(transport,Frame(CC3DOpcode.MotorParameters,W().I16(axis)),ct).ConfigureAwait(false);
 var payload=CC3DFrameCodec.DecodeStandardResponse(CC3DOpcode.MotorParameters,accepted,accepted.Length);
 // The reply must be 10 bytes: a UInt16 mode, then UInt32 acceleration and speed. The soft range
 // is not compared, which the audit records as softRangeReadbackAvailable=false.
 if(payload.Length!=10||CC3DBigEndian.ReadUInt16(payload.Span)!=plan.AxisMode||(int)CC3DBigEndian.ReadUInt32(payload.Span[2..])!=plan.AccelerationRaw||(int)CC3DBigEndian.ReadUInt32(payload.Span[6..])!=plan.SpeedRaw)throw new CC3DProtocolException("CC3D R-axis B8 configuration readback did not match the diagnostic plan.");await RequireIdleBeforeConfigurationAsync(transport,ct).ConfigureAwait(false);audit?.Write("rotary_concurrent_dark_configuration",new{plan,axis,mainLaser=false,guideLight=false,softRangeReadbackAvailable=false,angleCompensation=false});
 return 6;
}
}
