/*
 * Shows a preview cylinder in the workspace and wraps flat marking paths onto its surface. Plane X
 * becomes an angle around the axis and plane Y becomes height. It can also play a timed offline
 * demonstration that turns the cylinder and draws the marked paths step by step. Show builds the
 * cylinder, its world bounds and a static black path cloud, from either visible bodies' tracks or
 * rotary angle items, and stores the curve radius, length and centre that later trace wrapping
 * reuses. PlayOfflinePreview needs an active Show; a 16 ms dispatcher timer then drives
 * AdvanceOfflinePreview from a stopwatch, which redraws a red trace cloud and turns all visuals by
 * one pose transform. Attach must come before Show, and every shown object is displayed with
 * selection deactivated.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Occt.Extensions;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis
{
    /// <summary>
    /// 旋转外展轴：仅在主工作区预览「工件包裹圆柱体曲面展开」——
    /// 绘图区 X 沿圆周包裹、Y 作平面高度（→圆柱 Z）。
    /// </summary>
    internal sealed class RotaryWrapPreviewHelper
    {
        /// <summary>
        /// Sign factor applied to each X offset before it is divided by the radius; with 1.0 a
        /// point further along plane X lands at a larger angle around the axis.
        /// </summary>
        private const double PreviewCircumferenceDirection = 1.0;

        /// <summary>离线过程演示完成后保留最终结果的短暂停顿。</summary>
        private const double OfflinePreviewEndHoldMilliseconds = 1500.0;

        /// <summary>只有源数据已经退化成非常少的采样时才使用。</summary>
        private const double DotPreviewFallbackHalfMm = 0.38;
        /// <summary>
        /// Bounds for a dot glyph's half-size in millimetres; every estimate and every glyph is
        /// clamped into this range.
        /// </summary>
        private const double DotPreviewMinHalfMm = 0.18;
        private const double DotPreviewMaxHalfMm = 0.56;
        /// <summary>
        /// Scales the estimated average spacing between dot samples into a half-size, so a 1 mm
        /// spacing gives 0.32 mm.
        /// </summary>
        private const double DotPreviewPitchFactor = 0.32;

        private readonly ExtensionAxisConfig _config;
        /// <summary>
        /// The shaded cylinder, the static black path cloud and the red offline trace cloud; all
        /// three receive the same pose transform in ApplyPreviewPose.
        /// </summary>
        private AIS_Shape _cylinderVisual;
        private AISX_BatchCloud _curveCloud;
        private AISX_BatchCloud _offlineTraceCloud;
        private bool _active;
        private WorkspaceController _target;
        /// <summary>
        /// Cylinder placement from the last Show (axis placement times facing spin); null means no
        /// preview, and pose rotations are applied on top of it.
        /// </summary>
        private Trsf? _placement;

        // 存储圆柱体相关的重要参数，供动画更新使用
        private double _previewCurveRadius;
        private double _previewLength;
        private double _previewCenterX;
        private double _previewCenterY;
        /// <summary>
        /// True while the static cloud has been erased for playback, so SetStaticCurveVisible knows
        /// whether it must be displayed again.
        /// </summary>
        private bool _staticCurveHiddenForOffline;
        private DispatcherTimer _offlinePreviewTimer;
        private RotaryOfflinePreviewPlan _offlinePreviewPlan;
        private Action _offlinePreviewCompleted;
        private bool _offlinePreviewPlaying;
        /// <summary>
        /// Measures playback time independently of how many timer ticks actually arrive.
        /// </summary>
        private readonly Stopwatch _offlinePreviewClock = new Stopwatch();
        /// <summary>
        /// Bounding box of the body tracks' points as built, before the preview-to-source
        /// transform; CollectMarkPolylines resets it to infinities, so min greater than max means
        /// no points were found.
        /// </summary>
        private double _sourceMinX;
        private double _sourceMinY;
        private double _sourceMaxX;
        private double _sourceMaxY;

        /// <summary>
        /// Pairs one path in plane coordinates with the cumulative rotary angle of the item it came
        /// from.
        /// </summary>
        private sealed class AnglePreviewPolyline
        {
            public List<Pnt> Points { get; set; }
            public double TargetAngleDegrees { get; set; }
        }

        public RotaryWrapPreviewHelper(ExtensionAxisConfig config)
        {
            _config = config;
        }
        public bool IsActive { get { return _active; } }

        /// <summary>
        /// 保留给外部读取已创建的 AIS 表现，不再决定预览是否运行。
        /// </summary>
        internal AIS_InteractiveObject CylinderPresentation { get { return _cylinderVisual; } }

        internal AIS_InteractiveObject ArtworkPresentation { get { return _curveCloud; } }
        internal AIS_InteractiveObject TracePresentation { get { return _offlineTraceCloud; } }

        /// <summary>
        /// 预览圆柱体的世界轴对齐边界（AABB）。<see cref="Show"/> 放置后设置；<see cref="Hide"/> 时清空。
        /// </summary>
        public Bnd_Box PreviewBounds { get; private set; }

        /// <summary>
        /// Supplies the bodies to preview; when null, visible bodies are taken from the current
        /// interactive context's model or document.
        /// </summary>
        public System.Func<IEnumerable<TELVIBEX.Core.Topology.Body>> BodyProvider { get; set; }
        /// <summary>将当前预览视口 → 实际设备工件曲面坐标（预览原点/比例/缩放/镜像）；null = 不做变换（直接用空间坐标）。</summary>
        public Func<Trsf> PreviewToSourceProvider { get; set; }
        public Func<IEnumerable<RotAngleMarkItem>> AngleItemProvider { get; set; }
        /// <summary>
        /// When true, Show draws RotAngleMarkItem tracks, each turned by its cumulative angle,
        /// instead of clipped body tracks, and the source bounds are ignored.
        /// </summary>
        public bool UseItemAngles { get; set; }

        public void Attach(WorkspaceController wc)
        {
            _target = wc;
        }

        /// <summary>
        /// Drops all references and flags without calling Remove or Dispose on the shown objects;
        /// Hide is the method that takes them out of the view. Playback is stopped first without
        /// resetting the pose.
        /// </summary>
        public void Detach()
        {
            StopOfflinePreview(resetPose: false);
            _target = null; _active = false; _placement = null;
            _cylinderVisual = null; _curveCloud = null; _offlineTraceCloud = null;
            _previewCurveRadius = 0; _previewLength = 0;
            _previewCenterX = 0; _previewCenterY = 0;
            _staticCurveHiddenForOffline = false;
        }

        private WorkspaceController ResolveWc()
        {
            if (_target != null)
            {
                return _target;
            }
            return null;
        }

        public void Show(double diameter, double length)
        {
            // Clearing any earlier preview first also resets _placement, so nothing below reads
            // the old placement.
            StopOfflinePreview(resetPose: false);
            Hide();
            // A diameter of zero or below 1e-6 leaves the helper hidden and inactive.
            if (diameter <= 1e-6)
            {
                return;
            }

            var wc = ResolveWc();
            if (wc == null) return;

            var radius = diameter / 2.0;
            // The collection must run before the bounds below are read, because
            // CollectMarkPolylines refills the _source bounds that centre the wrap.
            var anglePolylines = UseItemAngles ? CollectAngleItemPolylines() : null;
            var spec = UseItemAngles
                ? anglePolylines.Select(p => p.Points).ToList()
                : CollectMarkPolylines(diameter);
            var hasCurve = spec.Count > 0;

            var hasSourceBounds = false;
            var anyBounds = false;
            var minX = 0.0;
            var minY = 0.0;
            var maxX = 0.0;
            var maxY = 0.0;
            // Angle-item mode leaves the bounds unset, so its centre stays at 0,0 and the plane Y
            // origin maps to mid-height.
            if (!UseItemAngles)
            {
                hasSourceBounds = _sourceMinX <= _sourceMaxX && _sourceMinY <= _sourceMaxY;
                minX = _sourceMinX;
                maxX = _sourceMaxX;
                minY = _sourceMinY;
                maxY = _sourceMaxY;
                anyBounds = hasSourceBounds;
            }
            // The content centre becomes the wrap origin: its X lands at angle zero and its Y at
            // half the cylinder length.
            var centerX = anyBounds ? (minX + maxX) / 2.0 : 0.0;
            var centerY = anyBounds ? (minY + maxY) / 2.0 : 0.0;
            var contentH = anyBounds ? (maxY - minY) : 0.0;

            _previewCenterX = centerX;
            _previewCenterY = centerY;
            // With no explicit length the cylinder is 1.4 times the content height but at least
            // 10. For example, content 20 mm high gives 28 and content 5 mm high gives 10.
            var cylLen = length > 1e-6 ? length : Math.Max(contentH * 1.4, 10.0);
            if (cylLen < 1e-6) cylLen = 10.0;

            var axisPlacement = ExtensionAxisShapeTransform.BuildCylinderPlacement(
                _config?.RotaryAxisOrientation ?? RotaryAxisOrientation.Vertical,
                centerX,
                centerY);
            // The facing spin turns the cylinder about its own Z axis; multiplying placement by
            // spin applies the spin in the local frame before the axis placement.
            var facingSpin = RotaryPreviewViewSettings.GetFacingSpinDegrees(
                _config?.RotaryAxisOrientation ?? RotaryAxisOrientation.Vertical);
            var facingRotation = default(Trsf);
            facingRotation.SetRotation(new Ax1(Pnt.Origin, new Dir(0.0, 0.0, 1.0)), facingSpin * Math.PI / 180.0);
            _placement = axisPlacement.Multiplied(facingRotation);

            // The cylinder's local frame runs from z 0 to cylLen along its axis, which is why
            // wrapped points add half the length to their height.
            using (var cyl = new BRepPrimAPI_MakeCylinder(radius, cylLen))
            using (var cylShape = cyl.Shape())
            {
                _cylinderVisual = new AIS_Shape(cylShape);
            }
            _cylinderVisual.SetColor(new Quantity_Color(0.72, 0.77, 0.83, Quantity_TypeOfColor.Quantity_TOC_RGB));
            // Display mode 1 is shaded; the cylinder is shown with selection deactivated so it
            // cannot be picked.
            _cylinderVisual.SetDisplayMode(1);
            _cylinderVisual.SetLocalTransformation(_placement.Value);
            wc.AisContext.Display(_cylinderVisual, false);
            wc.AisContext.Deactivate(_cylinderVisual);

            // The cylinder's local box is transformed by the placement to give world-aligned
            // bounds, which Hide disposes.
            using (var box = new Bnd_Box())
            {
                box.Add(new Pnt(-radius, -radius, 0));
                box.Add(new Pnt(radius, radius, cylLen));
                PreviewBounds = box.Transformed(_placement.Value);
            }

            // Paths sit slightly outside the surface so they are not hidden inside it. Radius 25
            // gives 25.1; radius 2 gives 2.03 because the 0.03 floor wins.
            var curveRadius = radius + Math.Max(radius * 0.004, 0.03);

            // These stored values let offline traces wrap onto the same radius and height as the
            // static paths.
            _previewCurveRadius = curveRadius;
            _previewLength = cylLen;

            if (hasCurve && spec.Count > 0)
            {
                // DensifyForWrap keeps one output entry per input polyline, in order, which is
                // what lets MergeAnglePolylinePoints pair them back to their angles by index.
                var densePoints = DensifyForWrap(spec, curveRadius);
                var wrapped = UseItemAngles
                    ? WrapAnglePolylinesToCylinder(
                        MergeAnglePolylinePoints(anglePolylines, densePoints), curveRadius, cylLen, centerY)
                    : WrapPreviewPolylinesToCylinder(
                        densePoints, curveRadius, cylLen, centerX, centerY);
                if (wrapped.Count > 0)
                {
                    // A null result from BuildCurveCloud leaves no static paths, but the preview
                    // still becomes active.
                    _curveCloud = BuildCurveCloud(
                        wc,
                        wrapped,
                        new Quantity_Color(0.0, 0.0, 0.0, Quantity_TypeOfColor.Quantity_TOC_RGB),
                        1.5,
                        _placement.Value);
                }
            }

            // Active is set whenever a cylinder was built, even with no paths; PlayOfflinePreview
            // depends on this flag.
            _active = true;
            wc.Invalidate(false);
        }

        public void PlayOfflinePreview(RotaryOfflinePreviewPlan plan, Action completed = null)
        {
            // Empty plans and an inactive preview finish at once: the callback runs synchronously
            // and nothing is drawn.
            if (plan?.Steps == null || plan.Steps.Count == 0)
            {
                completed?.Invoke();
                return;
            }

            if (_active == false || _placement == null)
            {
                completed?.Invoke();
                return;
            }

            // Any earlier playback is stopped without invoking its callback, then the new plan and
            // callback are stored before the clock restarts.
            StopOfflinePreview(resetPose: false);
            _offlinePreviewPlan = plan;
            _offlinePreviewCompleted = completed;
            _offlinePreviewPlaying = true;
            _offlinePreviewClock.Restart();

            // The pose starts at zero, the old trace is cleared and the static paths are erased,
            // so only the growing trace is seen.
            ApplyPreviewPose(0.0);
            ClearOfflineTrace();
            SetStaticCurveVisible(false);
            EnsureOfflinePreviewTimer();
            _offlinePreviewTimer.Start();
        }

        /// <summary>
        /// Public stop discards the pending completion callback without running it; by default it
        /// also turns the cylinder back to angle zero.
        /// </summary>
        public void StopOfflinePreview(bool resetPose = true)
        {
            StopOfflinePreview(resetPose, false);
        }

        private void StopOfflinePreview(bool resetPose, bool notifyCompleted)
        {
            // Read before the flag is cleared, so the callback only runs for a playback that was
            // still going.
            var wasPlaying = _offlinePreviewPlaying;
            try { _offlinePreviewTimer?.Stop(); }
            catch { }
            _offlinePreviewClock.Reset();
            _offlinePreviewPlaying = false;
            _offlinePreviewPlan = null;
            var completed = _offlinePreviewCompleted;
            _offlinePreviewCompleted = null;
            ClearOfflineTrace();
            // Restores the static paths erased at playback start, after the red trace has been
            // removed.
            SetStaticCurveVisible(true);
            if (resetPose || notifyCompleted)
            {
                ApplyPreviewPose(0.0);
            }
            if (notifyCompleted && wasPlaying)
            {
                // Exceptions from the callback are swallowed so stopping cannot fail.
                try { completed?.Invoke(); }
                catch { }
            }
        }

        /// <summary>
        /// The timer is created once and reused. Render priority and a 16 ms interval ask for
        /// roughly 60 redraws per second, and the Tick handler is attached only at creation so it
        /// is never added twice.
        /// </summary>
        private void EnsureOfflinePreviewTimer()
        {
            if (_offlinePreviewTimer != null) return;
            _offlinePreviewTimer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(16)
            };
            _offlinePreviewTimer.Tick += OnOfflinePreviewTick;
        }

        /// <summary>
        /// Progress is taken from the stopwatch, so a late or skipped tick jumps ahead instead of
        /// slowing the playback.
        /// </summary>
        private void OnOfflinePreviewTick(object sender, EventArgs e)
        {
            AdvanceOfflinePreview(_offlinePreviewClock.Elapsed.TotalMilliseconds);
        }

        /// <summary>
        /// Maps elapsed milliseconds to the active step, its eased angle and its mark progress,
        /// then redraws the trace; it is internal so playback can also be driven without the timer.
        /// </summary>
        internal void AdvanceOfflinePreview(double elapsed)
        {
            var plan = _offlinePreviewPlan;
            // Losing the plan, the placement or the playing flag ends playback quietly, with no
            // callback.
            if (_offlinePreviewPlaying == false || plan?.Steps == null || _placement == null)
            {
                StopOfflinePreview(resetPose: false);
                return;
            }

            var cursor = 0.0;
            var steps = plan.Steps;
            // Completion waits 1500 ms after the plan's stated total, so the finished result stays
            // on screen.
            var totalHoldMilliseconds = plan.TotalDurationMilliseconds + OfflinePreviewEndHoldMilliseconds;
            for (var i = 0; i < steps.Count; i++)
            {
                var step = steps[i];
                // Each step lasts at least 1 ms, which also keeps the division below away from
                // zero.
                var duration = Math.Max(1.0, step.DurationMilliseconds);
                var next = cursor + duration;
                // Steps are walked by cumulative end time. For example, durations 400 and 600 with
                // elapsed 700 select the second step with raw (700-400)/600 = 0.5. Past the end,
                // the last step is chosen and raw clamps to 1.
                if (elapsed <= next || i == steps.Count - 1)
                {
                    var raw = Math.Clamp((elapsed - cursor) / duration, 0.0, 1.0);
                    // Rotate steps ease from the start angle to the end angle; every other kind
                    // holds its start angle.
                    var angle = step.Kind == RotaryOfflinePreviewStepKind.Rotate
                        ? Lerp(step.StartAngleDegrees, step.EndAngleDegrees, SmoothStep(raw))
                        : step.StartAngleDegrees;
                    // Only a Mark step grows its trace with raw progress; other kinds pass 1,
                    // which RenderOfflineTrace ignores for non-Mark steps.
                    var markProgress = step.Kind == RotaryOfflinePreviewStepKind.Mark ? raw : 1.0;
                    RenderOfflineTrace(i, markProgress, angle);
                    // After the hold, the full trace is drawn at the plan's end angle before
                    // completing.
                    if (elapsed >= totalHoldMilliseconds)
                    {
                        RenderOfflineTrace(steps.Count - 1, 1.0, plan.EndAngleDegrees);
                        CompleteOfflinePreview();
                    }
                    return;
                }
                cursor = next;
            }

            // Reached only when the step list is empty; the trace then has nothing to draw and
            // playback completes.
            RenderOfflineTrace(steps.Count - 1, 1.0, plan.EndAngleDegrees);
            CompleteOfflinePreview();
        }

        /// <summary>
        /// Unlike StopOfflinePreview, completion keeps the red trace and the final pose visible and
        /// leaves the static paths erased; the next stop, Show or Hide restores them. The callback
        /// runs last and is not wrapped in a try, so its exceptions reach the caller.
        /// </summary>
        private void CompleteOfflinePreview()
        {
            _offlinePreviewTimer?.Stop();
            _offlinePreviewClock.Reset();
            _offlinePreviewPlaying = false;
            _offlinePreviewPlan = null;
            var completed = _offlinePreviewCompleted;
            _offlinePreviewCompleted = null;
            completed?.Invoke();
        }

        /// <summary>
        /// Cubic ease with zero slope at both ends; t 0.25 gives 0.15625 and t 0.5 gives 0.5.
        /// </summary>
        private static double SmoothStep(double t)
        {
            return t * t * (3.0 - 2.0 * t);
        }

        private static double Lerp(double a, double b, double t)
        {
            return a + (b - a) * t;
        }

        /// <summary>
        /// Rebuilds the whole trace cloud on each call. Every Mark step before the active one is
        /// drawn in full and the active one up to its progress, each wrapped at its own start
        /// angle. The pose is applied after the new cloud exists so that the cloud receives the
        /// same transform.
        /// </summary>
        private void RenderOfflineTrace(int activeStepIndex, double activeMarkProgress, double poseAngleDegrees)
        {
            var wc = ResolveWc();
            var plan = _offlinePreviewPlan;
            var placement = _placement;
            if (wc == null || placement == null || plan?.Steps == null)
            {
                return;
            }

            var traces = new List<List<Pnt>>();
            var steps = plan.Steps;
            // Non-Mark steps contribute nothing, even when they come before the active step.
            for (var i = 0; i <= activeStepIndex && i < steps.Count; i++)
            {
                var step = steps[i];
                if (step.Kind != RotaryOfflinePreviewStepKind.Mark) continue;
                var progress = i < activeStepIndex ? 1.0 : Math.Clamp(activeMarkProgress, 0.0, 1.0);
                var visiblePolylines = TakePolylineProgress(step.MarkPolylines, progress);
                if (visiblePolylines.Count == 0) continue;
                // 离线演示使用唯一一份当前工件路径采样，直接映射到和实机一致的工件曲面。
                traces.AddRange(WrapMarkPolylinesToCylinder(
                    visiblePolylines,
                    step.StartAngleDegrees,
                    step.MarkPolylinesUsePreviewCenter,
                    step.MarkPolylinesUseTangentProjection));
            }

            // The previous cloud is removed and disposed before the replacement is built, so at
            // most one trace cloud exists.
            ClearOfflineTrace();
            if (traces.Count > 0)
            {
                _offlineTraceCloud = BuildCurveCloud(
                    wc,
                    traces,
                    new Quantity_Color(1.0, 0.08, 0.02, Quantity_TypeOfColor.Quantity_TOC_RGB),
                    3.2,
                    _placement.Value);
            }
            ApplyPreviewPose(poseAngleDegrees);
            wc.Invalidate(false);
        }

        /// <summary>
        /// Removal errors are ignored, but the cloud is still disposed and the field cleared.
        /// </summary>
        private void ClearOfflineTrace()
        {
            if (_offlineTraceCloud == null) return;
            try
            {
                ResolveWc()?.AisContext?.Remove(_offlineTraceCloud, false);
            }
            catch { }
            _offlineTraceCloud.Dispose();
            _offlineTraceCloud = null;
        }

        /// <summary>
        /// When no static cloud exists, only the flag is recorded. Otherwise the cloud is erased
        /// or, if it was erased earlier, displayed again with selection deactivated.
        /// </summary>
        private void SetStaticCurveVisible(bool visible)
        {
            if (_curveCloud == null)
            {
                _staticCurveHiddenForOffline = !visible;
                return;
            }
            var wc = ResolveWc();
            var ctx = wc?.AisContext;
            if (ctx == null) return;
            try
            {
                if (visible)
                {
                    if (_staticCurveHiddenForOffline)
                    {
                        ctx.Display(_curveCloud, false);
                        ctx.Deactivate(_curveCloud);
                    }
                    _staticCurveHiddenForOffline = false;
                }
                else
                {
                    ctx.Erase(_curveCloud, false);
                    _staticCurveHiddenForOffline = true;
                }
                wc.Invalidate(false);
            }
            catch { }
        }

        /// <summary>
        /// Wraps offline mark paths with the radius and length stored by Show. Each path starts at
        /// minus the step angle, so turning the pose by that angle brings the path's origin to
        /// local angle zero. Returns nothing until Show has stored a positive radius and length.
        /// </summary>
        private List<List<Pnt>> WrapMarkPolylinesToCylinder(
            List<List<Pnt>> polylines,
            double angleDegrees,
            bool usePreviewCenter,
            bool useTangentProjection)
        {
            var result = new List<List<Pnt>>();
            if (polylines == null || polylines.Count == 0 || _previewCurveRadius <= 1e-9 || _previewLength <= 1e-9)
                return result;
            var dense = DensifyForWrap(polylines, _previewCurveRadius);
            var rotationRadians = -angleDegrees * Math.PI / 180.0;
            var halfLength = _previewLength / 2.0;
            // Without the preview centre, the path's X and Y are measured from the origin, so
            // plane Y 0 sits at mid-height.
            var cx = usePreviewCenter ? _previewCenterX : 0.0;
            var cy = usePreviewCenter ? _previewCenterY : 0.0;
            foreach (var polyline in dense)
            {
                if (polyline == null || polyline.Count < 2) continue;
                var wrappedPolyline = new List<Pnt>(polyline.Count);
                foreach (var p in polyline)
                {
                    var relativeX = p.X - cx;
                    // With tangent projection, the X offset is passed through GalvoXToSurfaceArc
                    // with the curve diameter before being turned into an angle.
                    var projectedX = useTangentProjection
                        ? RotaryCylindricalProjection.GalvoXToSurfaceArc(relativeX, _previewCurveRadius * 2.0)
                        : relativeX;
                    // Arc length over radius gives the angle: 10 mm at radius 25.1 adds about
                    // 0.398 rad, roughly 22.8 degrees.
                    var angleRadians = rotationRadians + PreviewCircumferenceDirection * projectedX / _previewCurveRadius;
                    var z = p.Y - cy + halfLength;
                    wrappedPolyline.Add(new Pnt(
                        _previewCurveRadius * Math.Cos(angleRadians),
                        _previewCurveRadius * Math.Sin(angleRadians),
                        z));
                }
                if (wrappedPolyline.Count >= 2)
                {
                    result.Add(wrappedPolyline);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns new lists of the polylines cut at a fraction of their combined length, taken in
        /// list order; polylines with fewer than two points and zero-length segments are skipped.
        /// For example, lengths 10 and 30 with progress 0.5 keep the first whole and the second up
        /// to 10 mm along its path.
        /// </summary>
        private static List<List<Pnt>> TakePolylineProgress(
            IReadOnlyList<IReadOnlyList<Pnt>> polylines,
            double progress)
        {
            var result = new List<List<Pnt>>();
            if (polylines == null || polylines.Count == 0 || progress <= 0.0) return result;
            if (progress >= 1.0)
            {
                foreach (var polyline in polylines)
                {
                    if (polyline == null || polyline.Count < 2) continue;
                    result.Add(polyline.Select(p => new Pnt(p.X, p.Y, p.Z)).ToList());
                }
                return result;
            }

            var totalLength = 0.0;
            foreach (var polyline in polylines)
            {
                if (polyline == null || polyline.Count < 2) continue;
                for (var i = 1; i < polyline.Count; i++)
                    totalLength += polyline[i - 1].Distance(polyline[i]);
            }
            if (totalLength <= 1e-9) return result;

            var remaining = totalLength * progress;
            foreach (var polyline in polylines)
            {
                if (polyline == null || polyline.Count < 2) continue;
                var current = new List<Pnt> { polyline[0] };
                for (var i = 1; i < polyline.Count; i++)
                {
                    var from = polyline[i - 1];
                    var to = polyline[i];
                    var segmentLength = from.Distance(to);
                    if (segmentLength <= 1e-9) continue;
                    if (remaining >= segmentLength)
                    {
                        current.Add(to);
                        remaining -= segmentLength;
                        continue;
                    }

                    // The partial segment ends at a linearly interpolated point inside it, and the
                    // walk then stops for all remaining polylines.
                    var ratio = Math.Clamp(remaining / segmentLength, 0.0, 1.0);
                    current.Add(new Pnt(
                        from.X + (to.X - from.X) * ratio,
                        from.Y + (to.Y - from.Y) * ratio,
                        from.Z + (to.Z - from.Z) * ratio));
                    remaining = 0.0;
                    break;
                }
                if (current.Count >= 2) result.Add(current);
                if (remaining <= 0.0) break;
            }
            return result;
        }

        /// <summary>
        /// Rejects NaN and infinite angles with ArgumentOutOfRangeException. A running playback is
        /// stopped first, which clears its trace and restores the static paths; then the cylinder
        /// turns to the given angle.
        /// </summary>
        public void ShowPositioningPose(double angleDeg)
        {
            if (!double.IsFinite(angleDeg))
            {
                throw new ArgumentOutOfRangeException(nameof(angleDeg));
            }

            if (_offlinePreviewPlaying)
            {
                StopOfflinePreview(resetPose: false);
            }
            ApplyPreviewPose(angleDeg);
        }

        /// <summary>
        /// Rotates about the cylinder's local Z axis after the placement, so all three visuals turn
        /// about the cylinder axis; errors while updating are swallowed.
        /// </summary>
        private void ApplyPreviewPose(double angleDeg)
        {
            var wc = ResolveWc();
            if (wc == null || _placement == null) return;
            try
            {
                var rotation = default(Trsf);
                rotation.SetRotation(new Ax1(Pnt.Origin, new Dir(0, 0, 1)), angleDeg * Math.PI / 180.0);
                var transform = _placement.Value.Multiplied(rotation);

                _cylinderVisual?.SetLocalTransformation(transform);
                _curveCloud?.SetLocalTransformation(transform);
                _offlineTraceCloud?.SetLocalTransformation(transform);
                wc.Invalidate(false);
            }
            catch { }
        }

        /// <summary>
        /// Stops playback, then removes and disposes the cylinder, bounds, static cloud and trace,
        /// and resets placement and centre. The viewer is redrawn only when a preview was active.
        /// Radius, length and source bounds are left as they were.
        /// </summary>
        public void Hide()
        {
            StopOfflinePreview(resetPose: false);
            var wc = ResolveWc();
            var ctx = wc?.AisContext;
            _placement = null;
            _previewCenterX = 0;
            _previewCenterY = 0;

            if (_cylinderVisual != null)
            {
                try
                {
                    ctx?.Remove(_cylinderVisual, false);
                }
                catch
                {
                }

                _cylinderVisual.Dispose();
                _cylinderVisual = null;
            }

            PreviewBounds?.Dispose();
            PreviewBounds = null;

            if (_curveCloud != null)
            {
                try
                {
                    ctx?.Remove(_curveCloud, false);
                }
                catch
                {
                }

                _curveCloud.Dispose();
                _curveCloud = null;
            }
            ClearOfflineTrace();

            if (_active)
            {
                try
                {
                    wc?.Invalidate(false);
                }
                catch
                {
                }

                _active = false;
            }
        }

        /// <summary>
        /// Packs all polylines into one flat xyz array with per-polyline counts for a single batch
        /// cloud. Returns null when there is no context, when there are fewer than two points
        /// overall, or when building fails. The cloud is displayed with the given placement and no
        /// selection.
        /// </summary>
        private static AISX_BatchCloud BuildCurveCloud(
            WorkspaceController wc,
            List<List<Pnt>> polys,
            Quantity_Color color,
            double width,
            Trsf placement)
        {
            if (wc == null || polys == null)
            {
                return null;
            }

            var total = polys.Sum(p => p.Count);
            if (total < 2) return null;

            var xyz = new double[total * 3];
            var counts = new int[polys.Count];
            // One flag covers the whole batch. It stays true only when every polyline ends where
            // it starts, and is then passed for every polyline.
            var closed = true;
            var offset = 0;
            for (var pi = 0; pi < polys.Count; pi++)
            {
                var poly = polys[pi];
                counts[pi] = poly.Count;
                for (var i = 0; i < poly.Count; i++)
                {
                    xyz[offset++] = poly[i].X;
                    xyz[offset++] = poly[i].Y;
                    xyz[offset++] = poly[i].Z;
                }
                if (poly.Count >= 2)
                {
                    var start = poly[0];
                    var end = poly[poly.Count - 1];
                    if (!(Math.Abs(start.X - end.X) < 1e-6 && Math.Abs(start.Y - end.Y) < 1e-6 && Math.Abs(start.Z - end.Z) < 1e-6))
                        closed = false;
                }
            }

            try
            {
                var cloud = new AISX_BatchCloud();
                cloud.UpdateFromPolylines(xyz, counts, closed);
                cloud.SetLineColor(color);
                cloud.SetLineWidth(width);
                cloud.SetLocalTransformation(placement);
                wc.AisContext.Display(cloud, false);
                wc.AisContext.Deactivate(cloud);
                return cloud;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Subdivides each segment so no piece spans more than 5 degrees of wrap. At radius 25.1
        /// the limit is about 2.19 mm, so a segment 10 mm wide in X becomes 5 pieces. Only the X
        /// extent counts, since Y maps linearly to height; null or short polylines pass through
        /// unchanged, keeping one entry per input.
        /// </summary>
        private static List<List<Pnt>> DensifyForWrap(List<List<Pnt>> polylines, double radius)
        {
            var maxAngle = 5.0 * Math.PI / 180.0;
            var maxV = radius * maxAngle;
            // The 0.001 floor keeps very small radii from producing huge subdivision counts.
            if (maxV < 0.001) maxV = 0.001;

            var result = new List<List<Pnt>>(polylines.Count);
            foreach (var poly in polylines)
            {
                if (poly == null || poly.Count < 2)
                {
                    result.Add(poly);
                    continue;
                }

                var dense = new List<Pnt> { poly[0] };
                for (var i = 0; i < poly.Count - 1; i++)
                {
                    var p0 = poly[i];
                    var p1 = poly[i + 1];
                    var dx = Math.Abs(p1.X - p0.X);
                    var n = Math.Max(1, (int)Math.Ceiling(dx / maxV));
                    for (var k = 1; k <= n; k++)
                    {
                        var t = (double)k / n;
                        dense.Add(new Pnt(
                            p0.X + (p1.X - p0.X) * t,
                            p0.Y + (p1.Y - p0.Y) * t,
                            p0.Z + (p1.Z - p0.Z) * t));
                    }
                }

                result.Add(dense);
            }
            return result;
        }

        private static List<List<Pnt>> WrapPreviewPolylinesToCylinder(
            IEnumerable<IReadOnlyList<Pnt>> polylines,
            double radius,
            double length,
            double xCenter,
            double yCenter)
        {
            var result = new List<List<Pnt>>();
            if (polylines == null)
            {
                return result;
            }

            foreach (var polyline in polylines)
            {
                var wrapped = WrapPreviewPolylineToCylinder(polyline, radius, length, xCenter, yCenter);
                if (wrapped.Count >= 2)
                {
                    result.Add(wrapped);
                }
            }

            return result;
        }

        /// <summary>
        /// The angle is the X offset from the centre divided by the radius, and the height is the Y
        /// offset plus half the length, so the content centre lands mid-cylinder. A null polyline
        /// or a radius of 1e-9 or less gives an empty list.
        /// </summary>
        private static List<Pnt> WrapPreviewPolylineToCylinder(
            IReadOnlyList<Pnt> polyline,
            double radius,
            double length,
            double xCenter,
            double yCenter)
        {
            var points = new List<Pnt>();
            if (polyline == null || radius <= 1e-9)
            {
                return points;
            }

            var halfLength = length / 2.0;
            foreach (var p in polyline)
            {
                var angleRadians = PreviewCircumferenceDirection * (p.X - xCenter) / radius;
                var z = p.Y - yCenter + halfLength;
                points.Add(new Pnt(
                    radius * Math.Cos(angleRadians),
                    radius * Math.Sin(angleRadians),
                    z));
            }

            return points;
        }

        /// <summary>
        /// Pairs densified point lists with the angles of the source entries by index; any surplus
        /// on either side is dropped.
        /// </summary>
        private static List<AnglePreviewPolyline> MergeAnglePolylinePoints(
            List<AnglePreviewPolyline> source,
            List<List<Pnt>> points)
        {
            var merged = new List<AnglePreviewPolyline>();
            if (source == null || points == null) return merged;
            var count = Math.Min(source.Count, points.Count);
            for (var i = 0; i < count; i++)
            {
                merged.Add(new AnglePreviewPolyline
                {
                    Points = points[i],
                    TargetAngleDegrees = source[i].TargetAngleDegrees,
                });
            }
            return merged;
        }

        /// <summary>
        /// Each polyline is turned as a whole to minus its target angle, with X used unshifted;
        /// polylines with fewer than two points are skipped.
        /// </summary>
        private List<List<Pnt>> WrapAnglePolylinesToCylinder(
            IEnumerable<AnglePreviewPolyline> polylines,
            double radius,
            double length,
            double yCenter)
        {
            var result = new List<List<Pnt>>();
            if (polylines == null || radius <= 1e-9) return result;
            var halfLength = length / 2.0;
            foreach (var polyline in polylines)
            {
                if (polyline?.Points == null || polyline.Points.Count < 2) continue;
                // 同一项中的路径整体共享该角度，不再逐点绕成散点式圆环。
                var rotationRadians = -polyline.TargetAngleDegrees * Math.PI / 180.0;
                var wrapped = new List<Pnt>(polyline.Points.Count);
                foreach (var p in polyline.Points)
                {
                    var angleRadians = rotationRadians + PreviewCircumferenceDirection * p.X / radius;
                    var z = p.Y - yCenter + halfLength;
                    wrapped.Add(new Pnt(
                        radius * Math.Cos(angleRadians),
                        radius * Math.Sin(angleRadians),
                        z));
                }
                if (wrapped.Count >= 2)
                {
                    result.Add(wrapped);
                }
            }

            return result;
        }

        /// <summary>
        /// Reads angle items, keeps only those with tracks, and gives each a cumulative angle:
        /// starting from the zero offset, each item's angle is added to a running sum, so offset 10
        /// with items 30 and 45 gives 40 and 85. Dot-like or single-point tracks become four-stroke
        /// glyphs; the others are copied as polylines. Provider exceptions are rethrown to the
        /// caller.
        /// </summary>
        private List<AnglePreviewPolyline> CollectAngleItemPolylines()
        {
            var result = new List<AnglePreviewPolyline>();
            if (AngleItemProvider == null) return result;

            List<RotAngleMarkItem> items;
            try
            {
                items = (AngleItemProvider() ?? Enumerable.Empty<RotAngleMarkItem>())
                    .Where(i => i?.Tracks != null && i.Tracks.Count > 0).ToList();
            }
            catch (Exception)
            { throw; }

            DiagLog($"角度项预览 开始 items={items.Count}");
            var accumulatedAngle = _config?.GetZeroOffsetDegrees() ?? 0.0;
            var itemIndex = 0;
            foreach (var item in items)
            {
                itemIndex++;
                accumulatedAngle += item.AngleDegrees;
                var targetAngle = accumulatedAngle;
                var accepted = 0;
                var itemPointCounts = new List<int>();
                foreach (var track in item.Tracks)
                {
                    var sourcePointCount = track?.Points?.Count ?? 0;
                    itemPointCounts.Add(sourcePointCount);
                    if (sourcePointCount == 0) continue;
                    // Point clouds, dot mode and lone points have no segments to draw, so each
                    // point becomes a glyph sized from the track's sample spacing.
                    if (track.IsPointCloud || track.IsDotMode || sourcePointCount == 1)
                    {
                        var dotHalf = EstimatePreviewDotHalfMm(track.Points);
                        foreach (var p in track.Points)
                        {
                            AddAnglePreviewDotGlyph(result, p, targetAngle, dotHalf);
                            accepted++;
                        }
                    }
                    else
                    {
                        result.Add(new AnglePreviewPolyline
                        {
                            Points = track.Points.Select(p => new Pnt(p.X, p.Y, p.Z)).ToList(),
                            TargetAngleDegrees = targetAngle,
                        });
                        accepted++;
                    }
                }
                DiagLog($"角度项预览 [{itemIndex}/{items.Count}] angle={item.AngleDegrees:F2}dig tracks={item.Tracks.Count} pointsPerTrack=[{string.Join(",", itemPointCounts)}] accepted={accepted}");
            }
            return result;
        }

        /// <summary>
        /// Gathers marking tracks from visible bodies, records their raw bounds for Show, and
        /// returns them in preview coordinates after clipping against the rotary diameter. Bodies
        /// come from BodyProvider with nulls, hidden and duplicate entries removed, or otherwise
        /// from the current context's model or document.
        /// </summary>
        private List<List<Pnt>> CollectMarkPolylines(double diameter)
        {
            var result = new List<List<Pnt>>();
            _sourceMinX = _sourceMinY = double.PositiveInfinity;
            _sourceMaxX = _sourceMaxY = double.NegativeInfinity;
            List<Body> bodies;
            if (BodyProvider != null)
            {
                try
                { bodies = (BodyProvider() ?? Enumerable.Empty<Body>()).Where(b => b != null && b.IsVisible).Distinct().ToList(); }
                catch (Exception) { throw; }
            }
            else
            {
                var ctx = InteractiveContext.Current;
                var doc = ctx?.WorkspaceController?.Workspace?.Model ?? ctx?.Document;
                bodies = doc == null ? null : doc.OfType<Body>().Where(b => b.IsVisible).ToList();
            }
            if (bodies == null) return result;

            var previewToSource = PreviewToSourceProvider?.Invoke() ?? Trsf.Identity;
            var sourceToPreview = previewToSource.Inverted();
            foreach (var body in bodies)
            {
                List<LaserTrack> tracks = null;
                // Direct-marking tracks are tried first; only when they yield nothing is the
                // body's marking shape stroked.
                if (body?.Shape != null && DirectMarkingHelper.SupportsDirectMarking(body.Shape))
                {
                    tracks = DirectMarkingHelper.BuildTracks(body.Shape, body.GetTransformation());
                }
                if (tracks == null || tracks.Count == 0)
                {
                    var markingShape = RotaryWorkAreaSession.MarkingShape(body, GetWorldEngravingBRep(body));
                    if (markingShape == null || markingShape.IsNull()) continue;
                    using (var solids = new TopExp_Explorer(markingShape, TopAbs_ShapeEnum.TopAbs_SOLID))
                    {
                        // A marking shape containing any solid is skipped rather than stroked.
                        if (solids.More()) continue;
                        tracks = RotaryWorkAreaSession.ShapeStrokes(markingShape);
                    }
                }
                // Points are overwritten in place below, so the tracks are replaced by their
                // DeepClone results first.
                tracks = tracks.Select(track => track.DeepClone()).ToList();
                foreach (var track in tracks)
                {
                    foreach (var point in track.Points)
                    {
                        _sourceMinX = Math.Min(_sourceMinX, point.X);
                        _sourceMaxX = Math.Max(_sourceMaxX, point.X);
                        _sourceMinY = Math.Min(_sourceMinY, point.Y);
                        _sourceMaxY = Math.Max(_sourceMaxY, point.Y);
                    }
                }
                // Tracks are taken into source space for clipping against the diameter and brought
                // back with the inverse transform, so the returned points stay in preview
                // coordinates.
                for (var ti = 0; ti < tracks.Count; ti++)
                    for (var i = 0; i < tracks[ti].Points.Count; i++)
                        tracks[ti].Points[i] = tracks[ti].Points[i].Transformed(previewToSource);
                tracks = RotaryWorkAreaSession.ClipWorldTracks(tracks, diameter, false);

                foreach (var track in tracks)
                {
                    for (var ti = 0; ti < track.Points.Count; ti++)
                        track.Points[ti] = track.Points[ti].Transformed(sourceToPreview);
                    if (track.IsPointCloud || track.IsDotMode || track.Points.Count == 1)
                    {
                        var dotHalf = EstimatePreviewDotHalfMm(track.Points);
                        foreach (var p in track.Points)
                        {
                            AddPreviewDotGlyph(result, p, dotHalf);
                        }
                        continue;
                    }
                    if (track.Points.Count <= 1) continue;
                    result.Add(track.Points.ToList());
                }
            }

            return result;
        }

        /// <summary>
        /// Draws a dot as four strokes through the point: a horizontal and a vertical stroke of
        /// half-length h, and two diagonals with d = 0.72 h, giving a diagonal half-length of about
        /// 1.02 h. h is clamped to 0.18 to 0.56 mm.
        /// </summary>
        private static void AddPreviewDotGlyph(List<List<Pnt>> result, Pnt p, double halfMm)
        {
            if (result == null) return;
            var h = Math.Clamp(halfMm, DotPreviewMinHalfMm, DotPreviewMaxHalfMm);
            var d = h * 0.72;
            result.Add(new List<Pnt> { new Pnt(p.X - h, p.Y, p.Z), new Pnt(p.X + h, p.Y, p.Z) });
            result.Add(new List<Pnt> { new Pnt(p.X, p.Y - h, p.Z), new Pnt(p.X, p.Y + h, p.Z) });
            result.Add(new List<Pnt> { new Pnt(p.X - d, p.Y - d, p.Z), new Pnt(p.X + d, p.Y + d, p.Z) });
            result.Add(new List<Pnt> { new Pnt(p.X - d, p.Y + d, p.Z), new Pnt(p.X + d, p.Y - d, p.Z) });
        }

        /// <summary>
        /// Same four-stroke glyph as AddPreviewDotGlyph, with each stroke tagged with the item's
        /// target angle.
        /// </summary>
        private static void AddAnglePreviewDotGlyph(
            List<AnglePreviewPolyline> result,
            Pnt p,
            double targetAngleDegrees,
            double halfMm)
        {
            if (result == null) return;
            var h = Math.Clamp(halfMm, DotPreviewMinHalfMm, DotPreviewMaxHalfMm);
            var d = h * 0.72;

            void Add(List<Pnt> points) => result.Add(new AnglePreviewPolyline
            {
                Points = points,
                TargetAngleDegrees = targetAngleDegrees,
            });

            Add(new List<Pnt> { new Pnt(p.X - h, p.Y, p.Z), new Pnt(p.X + h, p.Y, p.Z) });
            Add(new List<Pnt> { new Pnt(p.X, p.Y - h, p.Z), new Pnt(p.X, p.Y + h, p.Z) });
            Add(new List<Pnt> { new Pnt(p.X - d, p.Y - d, p.Z), new Pnt(p.X + d, p.Y + d, p.Z) });
            Add(new List<Pnt> { new Pnt(p.X - d, p.Y + d, p.Z), new Pnt(p.X + d, p.Y - d, p.Z) });
        }

        /// <summary>
        /// 用相邻采样点的展开间距估计点半径。Mark Mode 已经提供采样步长时，预览不能再用固定的小半径。
        /// </summary>
        private static double EstimatePreviewDotHalfMm(IReadOnlyList<Pnt> points)
        {
            // Fewer than two points, or points all at one place, fall back to 0.38 mm.
            if (points == null || points.Count <= 1) return DotPreviewFallbackHalfMm;

            var minX = double.PositiveInfinity;
            var minY = double.PositiveInfinity;
            var maxX = double.NegativeInfinity;
            var maxY = double.NegativeInfinity;
            foreach (var p in points)
            {
                minX = Math.Min(minX, p.X);
                minY = Math.Min(minY, p.Y);
                maxX = Math.Max(maxX, p.X);
                maxY = Math.Max(maxY, p.Y);
            }

            var span = Math.Max(maxX - minX, maxY - minY);
            if (!double.IsFinite(span) || span <= 1e-6) return DotPreviewFallbackHalfMm;

            // Treats the samples as a square grid, so the span over the square root of the count
            // is the spacing. For example, 25 points across 5 mm give 1 mm and a half-size of
            // 0.32; 100 points across 20 mm give 2 mm, so 0.64, clamped to 0.56.
            var averageSpacing = span / Math.Max(1.0, Math.Sqrt(points.Count));
            return Math.Clamp(averageSpacing * DotPreviewPitchFactor, DotPreviewMinHalfMm, DotPreviewMaxHalfMm);
        }

        /// <summary>
        /// 旋转外展 Mark Mode 预览使用世界坐标刻蚀 BRep。
        /// </summary>
        private static TopoDS_Shape GetWorldEngravingBRep(Body body)
        {
            var engraving = body?.Shape?.GetEngravingBRep();
            if (engraving == null) return null;
            var transform = body.GetTransformation();
            // The engraving shape is copied with the body's transformation. If the transform
            // fails, the untransformed engraving is returned; a missing shape gives null.
            var transformed = new BRepBuilderAPI_Transform(engraving, transform, true);
            return transformed.IsDone() ? transformed.Shape() : engraving;
        }

        /// <summary>
        /// 仅编辑诊断：定位「预览为何仍是点画」（模型面是否真被包含/路径行数）。
        /// </summary>
        [Conditional("TELVIBEX_ROTARY_PREVIEW_LOG_REMOVED")]
        private static void DiagLog(string msg)
        {
        }

        // 枚举形体里所有自由顶点（点画 marker 是孤立 TopoDS_Vertex，不是 edge）
        private static IEnumerable<Pnt> CollectFreeVertexPoints(TopoDS_Shape shape)
        {
            // Enumerates lazily; the explorer skips vertices lying inside edges and is disposed
            // when enumeration ends or is abandoned.
            if (shape == null || shape.IsNull()) yield break;
            using (var exp = new TopExp_Explorer(shape,
                       TopAbs_ShapeEnum.TopAbs_VERTEX, TopAbs_ShapeEnum.TopAbs_EDGE))
            {
                while (exp.More())
                {
                    yield return BRep_Tool.Pnt(exp.Current().ToVertex());
                    exp.Next();
                }
            }
        }

    }
}
