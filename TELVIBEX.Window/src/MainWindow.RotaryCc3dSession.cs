/*
 * Runs one rotary CC3D session: it positions an extension axis by pulses, reads encoder counters
 * and input bits, compiles rotary and surface-focus segments, and writes layer I/O outputs. Every
 * public device operation takes the `_serial` semaphore and links the caller's token to `_stop`.
 * It calls `EnsureSafe` before and after each device call, so a lost connection, stop, dispose or
 * safety failure shows up as an exception. Moves record the confirmed pulse count per axis in
 * `_confirmed`, and the next move compares against it. Surface segments must arrive in the
 * prepared order, either through `_surfacePlanCursor` or through the `_surfaceFocusSegments`
 * queue, and each is checked against its preflight hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Topology;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Interaction.Dialogs;
using TELVIBEX.Resources.Localization;
using TELVIBEX.Interaction.Tools;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Interaction.Panels.ExtensionAxis;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;
namespace TELVIBEX.Window;

public partial class MainWindow
{
    private sealed partial class RotaryCc3dSession : TELVIBEX.Interaction.Panels.ExtensionAxis.IRotaryCc3dSession, IAsyncDisposable
    {
        ICC3DUsbTransport CreateOpticalTransport()
        {
            // A stationary optical session gets the plain marking transport. Otherwise
            // `_markTarget` must already hold the confirmed axis position, and the transport is
            // wrapped so every transfer re-runs `Safe` and the input check with the marking flag
            // set.
            if(_opticalOnlyPrepared)return _owner.CreateMarkingTransport();
            if(_markTarget is not {} target)throw new InvalidOperationException("旋转标刻尚未确认本段轴位置。");
            return new CC3DRotarySafetyTransport(_owner.CreateMarkingTransport(),target.Item1,target.Item2,Safe,bits=>_service.IsTiledMotionInputSafe(bits,true));
        }
        /// <summary>
        /// Passes only while the session is live, not stopped and on the current connection, and
        /// the shared failure check returns no reason. The last argument is true until initial
        /// preparation has been attempted, and while it is running.
        /// </summary>
        bool Safe()=>!_disposed&&!_stop.IsCancellationRequested&&ConnectionCurrent()&&MainWindow.GetRotaryCc3dFailureReason(
            NormalThreeDCc3dSafetyState.Capture(_service),_marking,
            !_initialPreparationAttempted||_initialPreparationActive)==null;
        async Task PrepareInitialAxisAsync(ExtensionAxisConfig config,CancellationToken ct)
        {
            // Fault recovery runs at most once per session. The flag is set before the await, so a
            // failed or cancelled recovery is not retried.
            if(_initialPreparationAttempted)return;
            _initialPreparationAttempted=true;
            _initialPreparationActive=true;
            try{
                await _axis.RecoverFaultAsync(Request(config),_lease,ct).ConfigureAwait(false);
            }finally{
                // Cleared in `finally` so that `Safe` stops treating the session as still
                // preparing, even when recovery throws.
                _initialPreparationActive=false;
            }
            // Rechecks after recovery, because the connection or controller state may have changed
            // during the await.
            EnsureSafe(ct);
        }
        void EnsureSafe(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            // Throwing is how callers abort between device steps. Cancellation wins over the state
            // check.
            if(!Safe())throw new InvalidOperationException(AxisSettingsText.T("RotaryCc3dStateChanged"));
        }
        CC3DSingleAxisRequest Request(ExtensionAxisConfig config,double target=0,int? initial=null,bool home=false,bool rawCountersOnly=false)
        {
            // Building a request is itself gated, so no request object is ever made for a session
            // that is already unsafe.
            EnsureSafe(_stop.Token);
            ArgumentNullException.ThrowIfNull(config);
            if(!rawCountersOnly)
            {
                // Marking and homing need the full configured axis; a plain jog needs only jog
                // settings. Raw counter reads skip both checks.
                if(_marking||home)Cc3dRotaryAxisDriver.ValidateConfigured(config);
                else Cc3dRotaryAxisDriver.ValidateJog(config);
            }
            // Once an axis signature has been recorded, any config whose signature differs is
            // rejected, so axis settings cannot change within a session.
            if(_axisSignature is not null&&_axisSignature!=AxisSignature(config))
                throw new InvalidOperationException(AxisSettingsText.T("RotaryCc3dSettingsChanged"));
            // The unsigned cast rejects negative indices as well: -1 becomes 4294967295, so only
            // channels 0 to 3 pass.
            if((uint)config.AxisIndex>3)throw new InvalidOperationException(AxisSettingsText.T("RotaryCc3dUnsupportedChannel"));
            // Raw counter reads may target a disabled or non-rotary axis. Every other request
            // needs an enabled rotary axis.
            if(!rawCountersOnly&&(!config.IsEnabled||!config.IsRotaryAxis))
                throw new InvalidOperationException(AxisSettingsText.T("RotaryCc3dEnableAxis"));
            // Settle time is clamped to 0..30000 ms, so 45000 becomes 30000 and -5 becomes 0.
            // Completion waits up to 600000 ms, which is ten minutes. Configured rotary inputs are
            // required only after an axis has been prepared.
            return new()
            {
                DevicePath=_devicePath,
                AxisIndex=config.AxisIndex,
                IsRotaryAxis=true,
                RotarySettings=rawCountersOnly?null:MainWindow.CreateCc3dRotaryPositioningSettings(config),
                RequireConfiguredRotaryInputs=_preparedAxis is not null,
                AxisSettings=rawCountersOnly?new():MainWindow.CreateCc3dRotaryAxisSettings(config,home),
                TargetMm=target,ExpectedInitialPulses=initial,
                SettleMilliseconds=Math.Clamp(config.SettleTimeMs,0,30000),
                CompletionTimeoutMilliseconds=600000,
                RequireExternalInPosition=false,
                SafetyCheck=Safe,
                ReadOnlyObserverAsync=_encoderObserver.ObserveAsync,
                ControllerStatusObserved=status=>{
                    // Status reports from a stale connection are dropped rather than fed into the
                    // service summary.
                    if(ConnectionCurrent())_service.ObserveExecutionSummary(_devicePath,status);
                },
                InputSafetyCheck=bits=>Safe()&&_service.IsTiledMotionInputSafe(bits,_marking)
            };
        }
        public Task MoveRelativePulsesAsync(ExtensionAxisConfig config,long pulses,CancellationToken ct)=>MovePulsesAsync(config,pulses,ct,false);
        public Task MoveHomeStepAsync(ExtensionAxisConfig config,long pulses,CancellationToken ct)=>MovePulsesAsync(config,pulses,ct,true);
        public async Task<(int Position,int Value)> ReadEncoderPositionAsync(
            ExtensionAxisConfig config, int encoderChannel, CancellationToken ct)
        {
            // Encoder inputs are X/Y/Z, mapped to 0, 1 and 2.
            if (encoderChannel is < 0 or > 2)
                throw new ArgumentOutOfRangeException(nameof(encoderChannel),
                    "Choose a wired C8 encoder input X/Y/Z (0..2).");
            using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct,_stop.Token);
            // Serialised with moves and I/O, so a counter read never interleaves with a motion
            // request on the same lease.
            await _serial.WaitAsync(cts.Token).ConfigureAwait(false);
            try {
                ObjectDisposedException.ThrowIf(_disposed, this);
                EnsureSafe(cts.Token);
                CC3DSingleAxisPosition position = await _axis.ReadEncoderPositionAsync(
                        Request(config,rawCountersOnly:true),encoderChannel,_lease,cts.Token)
                    .ConfigureAwait(false);
                EnsureSafe(cts.Token);
                // Returns the pulse register together with the physical encoder count. A missing
                // count is treated as a failed read, not as zero.
                return (position.Pulses,position.EncoderCounts ?? throw new InvalidOperationException(
                    "The selected physical encoder input did not return a counter."));
            } finally{_serial.Release();}
        }
        async Task MovePulsesAsync(ExtensionAxisConfig config,long pulses,CancellationToken ct,bool home)
        {
            // Optical-only sessions never issue motion.
            if(_opticalOnlyPrepared)throw new InvalidOperationException("A stationary optical session cannot issue axis movement.");
            using CancellationTokenSource cts=CancellationTokenSource.CreateLinkedTokenSource(ct,_stop.Token);
            await _serial.WaitAsync(cts.Token).ConfigureAwait(false);
            try{
                ObjectDisposedException.ThrowIf(_disposed,this);
                // The first move runs fault recovery before reading a position.
                await PrepareInitialAxisAsync(config,cts.Token).ConfigureAwait(false);
                CC3DSingleAxisPosition position=await _axis.ReadPositionAsync(Request(config),_lease,cts.Token).ConfigureAwait(false);
                EnsureSafe(cts.Token);
                // If the axis no longer sits at the last confirmed pulse count, it has moved
                // outside this session and the move is refused.
                if(_confirmed.TryGetValue(config.AxisIndex,out int expected)&&position.Pulses!=expected)
                    throw new InvalidOperationException(AxisSettingsText.T("RotaryCc3dPositionChanged"));
                // The target is the current position plus the delta, so 1000 + 500 gives 1500.
                // `checked` throws OverflowException if the sum leaves the int range, instead of
                // wrapping.
                int target=checked((int)(position.Pulses+pulses));
                // The read position is passed as the expected starting pulses, so the driver can
                // refuse a move if the axis drifted between the read and the move.
                CC3DSingleAxisPosition after=await _axis.MoveToAsync(Request(config,target,position.Pulses,home),_lease,cts.Token).ConfigureAwait(false);
                EnsureSafe(cts.Token);
                // Only an exact match counts as arrival. A move that ends at 1499 for a target of
                // 1500 fails and is not recorded.
                if(after.Pulses!=target)throw new InvalidOperationException(AxisSettingsText.T("RotaryCc3dTargetUnconfirmed"));
                _confirmed[config.AxisIndex]=after.Pulses;
            }finally{_serial.Release();}
        }
        public async Task<bool> ReadInputAsync(ExtensionAxisConfig config,int bit,CancellationToken ct)
        {
            // Inputs form a 16-bit word, so valid bits are 0 to 15. Bit 3, for example, gives mask
            // 0x0008.
            if(bit is <0 or >15)throw new ArgumentOutOfRangeException(nameof(bit));
            using CancellationTokenSource cts=CancellationTokenSource.CreateLinkedTokenSource(ct,_stop.Token);
            await _serial.WaitAsync(cts.Token).ConfigureAwait(false);
            try
            {
                EnsureSafe(cts.Token);
                // Takes one sample without waiting for a level. The input check runs on that
                // sample and throws with the raw word attached when the tiled-motion rule rejects
                // it.
                ushort? bits=await _ioExecutor.WaitForInputsAsync(new()
                {
                    DevicePath=_devicePath,Mask=(ushort)(1 << bit),SampleOnly=true,
                    ConnectionCurrent=ConnectionCurrent,
                    InputSafetyCheck=b=>{EnsureSafe(cts.Token);
                        if(_service.GetTiledMotionInputFailure(b,_marking) is {} f)
                            throw new InvalidOperationException(f){Data={["CC3D.InputSnapshot"]=b}};
                        return true;
                    }
                },_lease,cts.Token).ConfigureAwait(false);
                EnsureSafe(cts.Token);
                // A null result means no confirmed sample arrived, which is reported as an I/O
                // error rather than as a false bit.
                if(bits==null)throw new IOException("CC3D input read did not return a confirmed sample.");
                return (bits.Value & (1 << bit)) != 0;
            }finally{_serial.Release();}
        }
        TELVIBEX.Laser.Protocol.CC3D.CC3DProtocolTraceDocument CompilePlanarRotarySegment(IReadOnlyList<TELVIBEXPenGroup> groups,CancellationToken ct)
        {
            // Compiles the groups as a normal 3D protocol with this session's context and laser
            // type. Any compile failure becomes a localized exception.
            if(!_owner._TryCompileNormalThreeDProtocol(out TELVIBEX.Laser.Protocol.CC3D.CC3DProtocolTraceDocument document,out _,false,groups,_context,
                null,true,true,_laserType,true,false,false,null,500000,
                ct,false,true,false,null,null,null,false,null,null,null,false,true))throw new InvalidOperationException(AxisSettingsText.T("RotaryCc3dCompileFailed"));
            return document;
        }
        public async Task<MarkOutputAttribution?> CompileOutputAttributionAsync(IReadOnlyList<TELVIBEXPenGroup> groups,CancellationToken ct)
        {
            // Attribution exists only for marking sessions that hold a compile context.
            if(!_marking||_context is null)throw new InvalidOperationException(AxisSettingsText.T("RotaryCc3dPositioningCannotMark"));
            using CancellationTokenSource cts=CancellationTokenSource.CreateLinkedTokenSource(ct,_stop.Token);
            await _serial.WaitAsync(cts.Token).ConfigureAwait(false);
            try
            {
                EnsureSafe(cts.Token);
                // Compiles on the thread pool while holding `_serial`. Surface-focus sessions
                // compile against the prepared history template; other sessions use the planar
                // compile.
                return await Task.Run(()=>_surfaceFocusRequested?CompileSurfaceHistoryOutput(groups,cts.Token):CompilePlanarRotarySegment(groups,cts.Token).RuntimeOutputAttribution,cts.Token).ConfigureAwait(false);
            }
            finally{_serial.Release();}
        }
        public Task<bool> MarkAsync(IReadOnlyList<TELVIBEXPenGroup> groups,CancellationToken ct) =>
            MarkSegmentAsync(groups,null,ct);
        public Task<bool> MarkWithOutputAsync(IReadOnlyList<TELVIBEXPenGroup> groups,CancellationToken ct,Action<MarkOutputAttribution?> completedOutput) =>
            MarkSegmentAsync(groups,completedOutput,ct);
        public async Task StopAsync()
        {
            try
            {
                // Cancelling first makes any awaits linked to `_stop` end before the executors are
                // told to stop.
                _stop.Cancel();
                // The three executors are stopped concurrently.
                await Task.WhenAll(_axis.StopAsync(),_markExecutor.StopAsync(),_ioExecutor.StopAsync()).ConfigureAwait(false);
            }
            finally
            {
                // Acquiring and then releasing the semaphore waits until any operation still
                // inside it has left, so StopAsync returns only after in-flight work has unwound.
                await _serial.WaitAsync().ConfigureAwait(false);
                _serial.Release();
            }
        }
        /// <summary>
        /// Stops the session once; later operations throw ObjectDisposedException. The lease stays
        /// with the caller that supplied it.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if(_disposed)return;
            // `_disposed` is set and `_stop` disposed in `finally`, so later calls fail even if
            // stopping throws.
            try{await StopAsync().ConfigureAwait(false);}
            finally{_disposed=true;_stop.Dispose();}
        }
        public void ValidateLayerIo(LayerIoSource source)
        {
            // Runs without `_serial`, so it only checks state and settings and touches no device.
            EnsureSafe(CancellationToken.None);
            LayerIoSettings? settings = source?.Settings;
            settings?.Validate();
            // Only output writes are validated; settings with no output, or a null source, pass
            // after the safety check.
            if(settings?.HasOutput==true)CC3DHardwareExecutor.ValidateOutputWrite(LayerOutputRequest(settings));
        }
        bool LayerIoInputSafe(ushort bits,CancellationToken ct)
        {
            // Throws instead of returning false, so the layer write aborts with the offending
            // input word in the exception data.
            EnsureSafe(ct);
            if(_service.GetTiledMotionInputFailure(bits,_marking) is {} f)
                throw new InvalidOperationException(f){Data={["CC3D.InputSnapshot"]=bits}};
            return true;
        }
        /// <summary>
        /// The mark request's input check: its own check first (none passes), then the layer I/O
        /// rule, which throws with the input snapshot on a failing word.
        /// </summary>
        bool MarkInputSafe(ushort bits,Func<ushort,bool>? requestCheck) =>
            (requestCheck?.Invoke(bits)??true)&&LayerIoInputSafe(bits,_stop.Token);
        /// <summary>
        /// Writes the before-marking layer outputs under the session lock, checking inputs on each
        /// sample and logging each layer event.
        /// </summary>
        public async Task BeforeLayerOutputAsync(LayerIoSource source,CancellationToken ct)
        {
            if(!_marking)throw new InvalidOperationException("Layer I/O requires a marking session.");
            using CancellationTokenSource cts=CancellationTokenSource.CreateLinkedTokenSource(ct,_stop.Token);
            await _serial.WaitAsync(cts.Token).ConfigureAwait(false);
            try
            {
                EnsureSafe(cts.Token);
                await MainWindow.WriteLayerOutputAsync(source,LayerOutputTrigger.BeforeMarking,
                    _ioExecutor,_board,ConnectionCurrent,
                    bits=>LayerIoInputSafe(bits,cts.Token),
                    _lease,cts.Token,
                    RotaryProductionLogRun.RecordLayerEvent).ConfigureAwait(false);
                EnsureSafe(cts.Token);
            }
            finally{_serial.Release();}
        }
        /// <summary>
        /// Same sequence as BeforeLayerOutputAsync, but with the after-marking trigger.
        /// </summary>
        public async Task EndLayerIoAsync(LayerIoSource source,CancellationToken ct)
        {
            if(!_marking)throw new InvalidOperationException("Layer I/O requires a marking session.");
            using CancellationTokenSource cts=CancellationTokenSource.CreateLinkedTokenSource(ct,_stop.Token);
            await _serial.WaitAsync(cts.Token).ConfigureAwait(false);
            try
            {
                EnsureSafe(cts.Token);
                await MainWindow.WriteLayerOutputAsync(source,LayerOutputTrigger.AfterMarking,
                    _ioExecutor,_board,ConnectionCurrent,
                    bits=>LayerIoInputSafe(bits,cts.Token),
                    _lease,cts.Token,
                    RotaryProductionLogRun.RecordLayerEvent).ConfigureAwait(false);
                EnsureSafe(cts.Token);
            }
            finally{_serial.Release();}
        }
        /// <summary>
        /// Compiles and checks the next prepared segment without marking it, so the ordered cursor
        /// or queue advances and later segments stay aligned.
        /// </summary>
        public async Task SkipSurfaceSegmentAsync(IReadOnlyList<TELVIBEXPenGroup> groups,CancellationToken ct)
        {
            using CancellationTokenSource cts=CancellationTokenSource.CreateLinkedTokenSource(ct,_stop.Token);
            await _serial.WaitAsync(cts.Token).ConfigureAwait(false);
            try{EnsureSafe(cts.Token);CompilePreparedSurfaceSegment(groups,cts.Token);}finally{_serial.Release();}
        }
        public MarkOutputAttribution? PreparedSurfaceOutputAttribution{get;private set;}
        /// <summary>
        /// Only an ordered plan is passed on as the plan; an unordered one supplies only its
        /// validation segments.
        /// </summary>
        public Task PrepareSurfaceFocusAsync(RotarySurfaceExecutionPlan plan,CancellationToken ct)
            => PrepareSurfaceFocusAsync(plan.ValidationSegments,plan.IsOrdered?plan:null,ct);
        public Task PrepareSurfaceFocusAsync(IReadOnlyList<SegmentedRotaryMarkSegment> segments,CancellationToken ct)
            => PrepareSurfaceFocusAsync(segments,null,ct);
        private MarkOutputAttribution CompileSurfaceHistoryOutput(IReadOnlyList<TELVIBEXPenGroup> groups,CancellationToken ct)
        {
            // History output compiles only groups that have a template recorded during surface
            // preparation.
            if(!_surfaceFocusPrepared||!_surfaceHistoryTemplates.TryGetValue(groups,out var template))
                throw new InvalidOperationException("Layer history does not belong to the prepared surface plan.");
            CC3DProtocolTraceDocument document=
                _owner.CompileRotarySurfaceFocusSegment(groups,_context,_laserType,ct,_surfaceTailQualification,template.Stage);
            // The frame hash is compared ordinally, so any geometry change after preparation fails
            // the call.
            if(!string.Equals(document.OrderedFrameSha256,template.Hash,StringComparison.Ordinal))throw new InvalidOperationException("Surface layer geometry changed after preparation.");
            return document.RuntimeOutputAttribution;
        }
        private CC3DProtocolTraceDocument CompilePreparedSurfaceSegment(IReadOnlyList<TELVIBEXPenGroup> groups,CancellationToken ct)
        {
            // Ordered path: the cursor advances past motion-only and geometry-less segments, and
            // the first markable segment must be this exact groups instance.
            if(_surfaceFocusPrepared&&_surfacePlanCursor is not null)
            {
                ct.ThrowIfCancellationRequested();
                SegmentedRotaryMarkSegment? segment=null;
                while(_surfacePlanCursor.MoveNext())
                {
                    ct.ThrowIfCancellationRequested();
                    SegmentedRotaryMarkSegment candidate=_surfacePlanCursor.Current;
                    if(!candidate.MotionOnly&&RotarySurfaceExecutionPlan.HasGeometry(candidate.Groups!)){segment=candidate;break;}
                }
                if(segment is null||!ReferenceEquals(segment.Groups,groups)||
                    !_surfaceTemplateHashes.TryGetValue(groups,out string? expected))
                    throw new InvalidOperationException("Surface submission does not match the prepared ordered plan.");
                // Also validates the plan's control template for these groups before compiling.
                _surfacePreparedPlan!.ValidateControlTemplate(groups);
                CC3DProtocolTraceDocument planned=_owner.CompileRotarySurfaceFocusSegment(
                    groups,_context,_laserType,ct,_surfaceTailQualification,segment.EngravingStageIteration);
                // The compiled frame must hash exactly as it did in the ordered preflight.
                if(!string.Equals(planned.OrderedFrameSha256,expected,StringComparison.Ordinal))
                    throw new InvalidOperationException("Surface geometry changed after ordered preflight.");
                return planned;
            }
            // Queue path: the submitted groups must be the same instance as the queue head.
            if(!_surfaceFocusPrepared||_surfaceFocusSegments.Count==0||!ReferenceEquals(_surfaceFocusSegments.Peek().Groups,groups))
                throw new InvalidOperationException("旋转曲面段与预检顺序不一致，请重新开始本次任务。");
            CC3DProtocolTraceDocument document=
                _owner.CompileRotarySurfaceFocusSegment(groups,_context,_laserType,ct,_surfaceTailQualification,
                    _surfaceFocusSegments.Peek().Stage);
            if(!string.Equals(document.OrderedFrameSha256,_surfaceFocusSegments.Peek().Hash,StringComparison.Ordinal))
                throw new InvalidOperationException("旋转曲面段在预检后发生变化，未下发该段路径。");
            // The head is removed only after its hash matches, so a failed check leaves it in
            // place.
            _surfaceFocusSegments.Dequeue();
            return document;
        }
    }
}
