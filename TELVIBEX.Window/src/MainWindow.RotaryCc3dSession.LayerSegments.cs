/*
 * Implements three operations of a rotary CC3D marking session: waiting on a layer input, marking
 * one segment of pen groups, and precompiling rotary surface-focus segments before they are
 * marked. Each operation combines the caller's token with the session stop token, holds the
 * `_serial` semaphore for its whole run, and calls EnsureSafe before and after its awaited work.
 * PrepareSurfaceFocusAsync fills shared session state: `_surfaceFocusRequested`, the segment
 * queue, the template hashes, and the plan and its cursor. When `_surfaceFocusRequested` is set,
 * MarkSegmentAsync compiles through CompilePreparedSurfaceSegment instead of the planar path. All
 * three operations throw unless a marking session is active.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Brush = System.Windows.Media.Brush;
using TELVIBEX.Core;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using System.Linq;
using System.Windows.Threading;
using TELVIBEX.Resources.Localization;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Presentation;
using TELVIBEX.Interaction.Dialogs;
using TELVIBEX.Interaction.Dialogs.Tpm;
using TELVIBEX.Interaction.Panels.ExtensionAxis;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;
namespace TELVIBEX.Window;

public partial class MainWindow
{
    private sealed partial class RotaryCc3dSession : IRotaryCc3dSession
    {
        /// <summary>
        /// Passes the session's I/O executor, board, lease and log callbacks to the static
        /// MainWindow.WaitForLayerInputAsync and returns its result. Input bits from that wait are
        /// checked by LayerIoInputSafe under the linked token.
        /// </summary>
        public async Task<bool> WaitForLayerInputAsync(
            LayerIoSource source,
            CancellationToken ct)
        {
            // Checked before the semaphore is taken, so a call outside a marking session fails at
            // once.
            if (!_marking)
                throw new InvalidOperationException("Layer I/O requires a marking session.");
            using CancellationTokenSource linked =
                CancellationTokenSource.CreateLinkedTokenSource(ct, _stop.Token);
            // The wait is cancelled by the caller's token or by the session stop. It sits outside
            // the try, so Release runs only after the semaphore was actually acquired.
            await _serial.WaitAsync(linked.Token).ConfigureAwait(false);
            try
            {
                // Re-checked after acquiring, because session state can change while this call
                // waits for the semaphore.
                EnsureSafe(linked.Token);
                ValidateLayerIo(source);
                bool result;
                // A null source or null settings is logged as having no input.
                using (RotaryProductionLogRun.ObserveLayerInputWait(
                    source?.Settings?.HasInput ?? false))
                {
                    result = await MainWindow.WaitForLayerInputAsync(
                        source,
                        _ioExecutor,
                        _board,
                        ConnectionCurrent,
                        bits => LayerIoInputSafe(bits, linked.Token),
                        _lease,
                        linked.Token,
                        RotaryProductionLogRun.RecordLayerEvent).ConfigureAwait(false);
                }
                // A safety failure found after the wait throws and overrides the wait's result.
                EnsureSafe(linked.Token);
                return result;
            }
            finally
            {
                _serial.Release();
            }
        }

        /// <summary>
        /// Verifies the rotary axis has not moved since its position was confirmed, compiles the
        /// groups into a trace, and runs the trace as a Mark request. Returns whether execution
        /// completed.
        /// </summary>
        public async Task<bool> MarkSegmentAsync(
            IReadOnlyList<TELVIBEXPenGroup> groups,
            Action<MarkOutputAttribution>? completedOutput,
            CancellationToken ct)
        {
            if (!_marking || _context == null)
                throw new InvalidOperationException(
                    AxisSettingsText.T("RotaryCc3dPositioningCannotMark"));
            using CancellationTokenSource linked =
                CancellationTokenSource.CreateLinkedTokenSource(ct, _stop.Token);
            await _serial.WaitAsync(linked.Token).ConfigureAwait(false);
            try
            {
                EnsureSafe(linked.Token);
                // A session prepared for optical-only work skips the axis check. Every other
                // session must still be at the confirmed pulse count.
                if (!_opticalOnlyPrepared)
                {
                    if (_preparedAxis is null)
                        throw new InvalidOperationException(
                            AxisSettingsText.T("RotaryCc3dPreflightMissing"));
                    CC3DSingleAxisPosition position = await _axis.ReadPositionAsync(
                        Request(_preparedAxis, 0d, null, false, false),
                        _lease,
                        linked.Token).ConfigureAwait(false);
                    EnsureSafe(linked.Token);
                    // Any of three cases blocks marking: a nonzero motor status, no confirmed
                    // entry for the axis, or a changed pulse count. Example: confirmed 12000 and
                    // read 12001 throws.
                    if (position.MotorStatus != 0u
                        || !_confirmed.TryGetValue(_preparedAxis.AxisIndex, out int confirmed)
                        || position.Pulses != confirmed)
                        throw new InvalidOperationException(
                            AxisSettingsText.T("RotaryCc3dMarkPositionUnconfirmed"));
                    _markTarget = (_preparedAxis.AxisIndex, confirmed);
                }
                // The surface path is used only after PrepareSurfaceFocusAsync has set
                // `_surfaceFocusRequested`.
                CC3DProtocolTraceDocument trace = _surfaceFocusRequested
                    ? CompilePreparedSurfaceSegment(groups, linked.Token)
                    : CompilePlanarRotarySegment(groups, linked.Token);
                CC3DAnalogPowerOutput analogOutput = MainWindow.LoadCc3dAnalogPowerOutput(
                    CC3DExecutionMode.Mark, _laserType);
                // A false return means the laser type cannot produce this request, and the mark is
                // refused before any output.
                if (!MainWindow.TryCreateNormalThreeDExecutionRequest(
                        _devicePath,
                        trace,
                        CC3DExecutionMode.Mark,
                        _laserType,
                        out CC3DExecutionRequest request,
                        1000000u,
                        0,
                        null,
                        null,
                        null,
                        null,
                        null,
                        false,
                        false,
                        true,
                        analogOutput,
                        false,
                        null,
                        false,
                        null))
                    throw new InvalidOperationException(
                        AxisSettingsText.T("RotaryCc3dLaserUnsupported"));
                // The encoder observer watches execution through a read-only callback.
                request.ReadOnlyObserverAsync = _encoderObserver.ObserveAsync;
                // The original check is captured before the property is replaced, so the wrapper
                // calls it rather than itself.
                Func<ushort, bool>? inputSafety = request.InputSafetyCheck;
                request.InputSafetyCheck = bits => MarkInputSafe(bits, inputSafety);
                Func<CancellationToken, Task>? beforeStart = request.BeforeFirstStartBarrierAsync;
                // Wraps any existing start barrier between two EnsureSafe calls, so a stop that
                // arrives during the barrier prevents the first start.
                request.BeforeFirstStartBarrierAsync = async token =>
                {
                    EnsureSafe(token);
                    if (beforeStart != null)
                        await beforeStart(token).ConfigureAwait(false);
                    EnsureSafe(token);
                };
                EnsureSafe(linked.Token);
                bool completed = await _owner._ExecuteCc3dRequestWithSafetyAsync(
                    _board, request, _lease, linked.Token, _markExecutor)
                    .ConfigureAwait(false);
                // The attribution callback fires only on completion, never on a failed or
                // incomplete run.
                if (completed)
                    completedOutput?.Invoke(trace.RuntimeOutputAttribution);
                EnsureSafe(linked.Token);
                return completed;
            }
            finally
            {
                _markTarget = null;
                _serial.Release();
            }
        }

        /// <summary>
        /// Compiles every segment that emits light ahead of marking. It stores either a queue of
        /// templates or, with a plan, per-group hashes plus a plan cursor, then marks the session
        /// prepared.
        /// </summary>
        public async Task PrepareSurfaceFocusAsync(
            IReadOnlyList<SegmentedRotaryMarkSegment> segments,
            RotarySurfaceExecutionPlan? plan,
            CancellationToken ct)
        {
            if (!_marking || _context == null)
                throw new InvalidOperationException("当前旋转会话不具备曲面加工上下文。");
            ArgumentNullException.ThrowIfNull(segments);
            using CancellationTokenSource linked =
                CancellationTokenSource.CreateLinkedTokenSource(ct, _stop.Token);
            await _serial.WaitAsync(linked.Token).ConfigureAwait(false);
            try
            {
                // The inner catch clears all surface state on any failure and rethrows; the outer
                // finally releases the semaphore.
                try
                {
                    EnsureSafe(linked.Token);
                    // Prepared stays false until every segment has compiled, so a half-finished
                    // preparation never reads as ready.
                    _surfaceFocusRequested = true;
                    _surfaceFocusPrepared = false;
                    PreparedSurfaceOutputAttribution = null;
                    _surfaceFocusSegments.Clear();
                    _surfacePlanCursor?.Dispose();
                    _surfacePlanCursor = null;
                    _surfacePreparedPlan = null;
                    _surfaceTemplateHashes.Clear();
                    _surfaceHistoryTemplates.Clear();
                    // Surface targets are checked against the pulse count confirmed earlier in
                    // this session.
                    if (_preparedAxis is null
                        || !_confirmed.TryGetValue(_preparedAxis.AxisIndex, out int confirmed))
                        throw new InvalidOperationException("旋转曲面尚未读取本次轴位置，未开始加工。");
                    Request(_preparedAxis, 0d, null, false, false);
                    MainWindow.ValidateRotarySurfacePulseTargets(segments, _preparedAxis, confirmed);
                    _surfaceTailQualification = MainWindow.QualifyRotarySurfaceTails(
                        segments, _context, linked.Token);
                    var templates = new List<(IReadOnlyList<TELVIBEXPenGroup> Groups, ObjectEngravingStageIteration Iteration, string Hash)>();
                    var attribution = new MarkOutputAttribution.Collector();
                    bool heightLimited = false;
                    bool focusLimited = false;
                    int omittedTails = 0;
                    // With a plan, its compilation templates are compiled; without one, the given
                    // segments are.
                    foreach (SegmentedRotaryMarkSegment segment in plan?.CompilationTemplates ?? segments)
                    {
                        EnsureSafe(linked.Token);
                        // A null segment or a NaN or infinite MoveAfterDegrees throws.
                        if (segment is null || !double.IsFinite(segment.MoveAfterDegrees))
                            throw new InvalidOperationException("旋转曲面分段或段间角度无效。");
                        // Skips segments with no exposure: motion-only segments, and segments
                        // whose tracks are all delays, input waits, output writes or pointless
                        // tracks.
                        if (segment.MotionOnly
                            || !segment.Groups.Any(group => group.Tracks.Any(track =>
                                !track.IsDelayOnly
                                && !track.IsInputWait
                                && !track.IsOutputWrite
                                && track.Points?.Count > 0)))
                            continue;
                        // A segment without a stage iteration is rejected when any of its groups
                        // needs a frozen one.
                        if (segment.EngravingStageIteration == null
                            && segment.Groups.Any(RequiresFrozenIteration))
                            throw new InvalidOperationException(
                                "An ordered surface submission requires its frozen iteration.");
                        CC3DProtocolTraceDocument trace = _owner.CompileRotarySurfaceFocusSegment(
                            segment.Groups,
                            _context,
                            _laserType,
                            linked.Token,
                            _surfaceTailQualification,
                            segment.EngravingStageIteration);
                        attribution.AddOutput(trace.RuntimeOutputAttribution);
                        // TryAdd keeps the first entry recorded for a given Groups key; later
                        // duplicates do not overwrite it.
                        _surfaceHistoryTemplates.TryAdd(
                            segment.Groups,
                            (segment.EngravingStageIteration, trace.OrderedFrameSha256));
                        // Counts tail contours that compilation dropped, reported once after the
                        // loop.
                        omittedTails += trace.Summary.OmittedGeneratedSurfaceTailContours;
                        if (plan is null)
                            templates.Add((segment.Groups, segment.EngravingStageIteration, trace.OrderedFrameSha256));
                        else
                            _surfaceTemplateHashes.Add(segment.Groups, trace.OrderedFrameSha256);
                        // Warnings are matched by ordinal prefix, and each flag stays set once any
                        // segment raises it.
                        heightLimited |= trace.Warnings.Any(w =>
                            w.StartsWith("HEIGHT FOCUS CLAMP ACTIVE:", StringComparison.Ordinal));
                        focusLimited |= trace.Warnings.Any(w =>
                            w.StartsWith("FOCUS S SATURATION ACTIVE:", StringComparison.Ordinal));
                    }
                    // Throws when nothing was compiled on either path, for example when every
                    // segment was motion-only.
                    if (templates.Count == 0 && _surfaceTemplateHashes.Count == 0)
                        throw new InvalidOperationException("旋转曲面没有可加工段。");
                    EnsureSafe(linked.Token);
                    // The queue is filled only after all segments compiled, so a failure midway
                    // leaves it empty.
                    foreach (var template in templates)
                        _surfaceFocusSegments.Enqueue(template);
                    // Plan controls are validated before the cursor is created and the plan is
                    // stored.
                    plan?.ValidateControls(linked.Token);
                    _surfacePreparedPlan = plan;
                    _surfacePlanCursor = plan?.GetEnumerator();
                    _surfaceFocusPrepared = true;
                    PreparedSurfaceOutputAttribution = attribution.Capture();
                    // These warnings are shown once per preparation, not once per segment.
                    if (heightLimited)
                        Messages.Warning("旋转曲面部分高度超出镜头实测范围，将按最近的已测高度处理。");
                    if (focusLimited)
                        Messages.Warning("旋转曲面部分焦点信号达到控制器范围，将按焦点输出上下限处理。");
                    if (omittedTails > 0)
                        Messages.Warning(
                            $"分段产生的 {omittedTails} 个末端残片小于当前 XYZ 指令分辨率，已省略无位移曝光；原始源线的其余可移动片段保留。");
                    // The template count adds both paths, and only one of them is nonzero for a
                    // given call.
                    AxisTrafficLog.Log(
                        $"[RotarySurfaceFocus] preflight templates={templates.Count + _surfaceTemplateHashes.Count} heightLimited={heightLimited} focusLimited={focusLimited} opticalOnly=true calibration={_context.ProfileHash}");
                }
                catch
                {
                    // Unlike the reset at the start, this reset also clears the tail
                    // qualification.
                    _surfaceFocusPrepared = false;
                    _surfaceTailQualification = null;
                    PreparedSurfaceOutputAttribution = null;
                    _surfaceFocusSegments.Clear();
                    _surfacePlanCursor?.Dispose();
                    _surfacePlanCursor = null;
                    _surfacePreparedPlan = null;
                    _surfaceTemplateHashes.Clear();
                    _surfaceHistoryTemplates.Clear();
                    throw;
                }
            }
            finally
            {
                _serial.Release();
            }
        }
    }
}
