/*
 * Turns bodies, shapes, laser tracks or offline preview plans into one flat list of 2D points, and
 * starts or stops the laser red-light preview with that list. The point lists join consecutive
 * tracks by repeating each track's first point, close closed tracks whose ends differ, and are
 * thinned to about 2000 points. Before starting, Configure's per-service calibration (offset,
 * scale, speed) is applied to the points. A SOLROVIA service previews and stops through the rotary
 * Cc3d output; other services use their built-in red-light mode. StopForMarkingAsync also waits,
 * up to 8 seconds, until the hardware reports the preview has stopped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Topology;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.Usb;
using TELVIBEX.Laser.Protocol.SOLROVIA;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis
{
    /// <summary>
    /// 扩展轴面板共用：把模型转为轮廓点，送到激光硬件服务启动 / 停止红光。
    /// </summary>
    public static class RedLightHelper
    {
        /// <summary>
        /// Wraps the bodies in RedLightContourGeometry with a memory check. The check captures the
        /// process address space once, on its first call, and compares every later request against
        /// that same snapshot. It throws OutOfMemoryException when the requested byte count exceeds
        /// the snapshot's free bytes.
        /// </summary>
        internal static RedLightContourGeometry PrepareContourBodies(IReadOnlyList<Body> bodies)
        {
            // Captured by the lambda and null until the first size check runs, so no snapshot is
            // taken when the check is never called.
            ProcessAddressSpaceSnapshot? baseline = null;
            return RedLightContourGeometry.PrepareBodies(
                bodies,
                bytes =>
                {
                    ProcessAddressSpaceSnapshot snapshot =
                        baseline ??= ProcessAddressSpaceGuard.CaptureCurrent();
                    if (bytes > snapshot.TotalFreeBytes)
                    {
                        throw new OutOfMemoryException(
                            "Red-light contours exceed available address space.");
                    }
                });
        }

        /// <summary>
        /// 由外层面板在挂载时注入振镜标定扫描参数。同一服务上再次调用会直接覆盖旧值。
        /// </summary>
        private static readonly ConditionalWeakTable<ILaserHardwareService, PreviewSettings>
            PreviewSettingsByService = new();

        /// <summary>
        /// Holds one service's calibration. An unconfigured service gets these defaults from
        /// GetOrCreateValue: no offset, scale 1 and 3000 mm/s.
        /// </summary>
        private sealed class PreviewSettings
        {
            public double OffsetX;
            public double OffsetY;
            public double SpeedMmPerSec = 3000.0;
            public double ScaleX = 1.0;
            public double ScaleY = 1.0;
        }

        /// <summary>
        /// 面板挂载时调用，将预览动画速度 / 标定偏移 / 缩放注入到 helper。
        /// 线程安全：多次调用会整体覆盖。
        /// </summary>
        public static void Configure(ILaserHardwareService service,
            double speedMmPerSec, double offsetX, double offsetY,
            double scaleX, double scaleY)
        {
            // A null service is ignored without an error.
            if (service is null)
                return;
            // The entry lives as long as the service object does. Locking the instance lets
            // ApplyConfiguredTransform read all five values as one set.
            PreviewSettings settings = PreviewSettingsByService.GetOrCreateValue(service);
            lock (settings)
            {
                settings.SpeedMmPerSec = speedMmPerSec;
                settings.OffsetX = offsetX;
                settings.OffsetY = offsetY;
                settings.ScaleX = scaleX;
                settings.ScaleY = scaleY;
            }
        }

        /// <summary>从 TopoDS_Shape 推导轮廓并启动红光。失败返回 false 并通过 out 给出错误文案。</summary>
        public static bool StartRedLight(TopoDS_Shape? shape, out string? error)
        {
            if (shape is null)
            {
                error = Tr.T("Divide_StatusNoShapeData");
                return false;
            }
            // 优先尝试把边缘近似为闭合折线；失败或拿不到点时退化成包围盒轮廓。
            var outline = ShapeToContourOutline(shape);
            // If the bounding box is also void, the empty list goes on to the overload below,
            // which reports ExtAxis_ShapeOutlineEmpty.
            if (outline.Count < 2)
                outline = ShapeToOutline(shape);
            return StartRedLight(outline, out error);
        }

        /// <summary>按给定轮廓启动红光（SOLROVIA 走 Cc3d 预览，其余走内置红光模式）。</summary>
        public static bool StartRedLight(IReadOnlyList<Pnt> outline, out string? error)
        {
            error = null;
            try
            {
                // The service is checked before the outline, so a missing service is reported even
                // when the outline is also empty.
                var svc = LaserHardwareServiceFactory.Instance;
                if (svc is null)
                {
                    error = Tr.T("ExtAxis_LaserServiceNotInit");
                    return false;
                }
                if (outline is null || outline.Count < 2)
                {
                    error = Tr.T("ExtAxis_ShapeOutlineEmpty");
                    return false;
                }

                // 预览只叠加 X/Y 标定偏移、比例与动画速度。速度始终作为参数传下去。
                var transformed = ApplyConfiguredTransform(svc, outline, out double speedMmPerSec);

                // An SOLROVIA service always previews through the rotary Cc3d output. Without that
                // output it fails and never falls back to the built-in mode.
                if (svc is SOLROVIALaserHardwareService)
                {
                    // This output is read only for SOLROVIA. It receives the already-transformed
                    // points and the checked speed.
                    IRotaryCc3dOutput? cc = RotaryCc3dOutputHost.Current;
                    if (cc is null)
                    {
                        error = AxisSettingsText.T("RotaryCc3dPreviewUnavailable");
                        return false;
                    }
                    return cc.TryStartPreview(transformed, speedMmPerSec, out error);
                }

                // loop: true makes the built-in mode repeat the outline until it is stopped.
                return svc.StartRedLight(transformed, svc.BuiltinRedLightMode, loop: true, speedMmPerSec);
            }
            catch (Exception ex)
            {
                // Any exception, whether from the settings, the output or the hardware, becomes
                // operator text and a false result.
                error = OperatorErrorText.Format(ex);
                return false;
            }
        }

        /// <summary>把 Body 折叠到世界坐标后给出 BRep。</summary>
        public static TopoDS_Shape? ToWorldBRep(Body? b)
        {
            // A null body, a null Shape or a null engraving BRep all give null.
            TopoDS_Shape? local = b?.Shape?.GetEngravingBRep();
            if (local is null)
                return null;
            var bt = new BRepBuilderAPI_Transform(local, b!.GetTransformation(), Copy: true);
            // If the transform does not complete, the untransformed local shape is returned
            // instead of null.
            return bt.IsDone() ? bt.Shape() : local;
        }

        /// <summary>把一组 Body 的轨迹抽取为轮廓点列。</summary>
        public static List<Pnt> BodiesToContourOutline(IEnumerable<Body>? bodies)
        {
            var points = new List<Pnt>();
            if (bodies is null)
                return points;
            using RedLightContourGeometry contourGeometry = PrepareContourBodies(bodies.ToArray());
            // The loop walks the prepared bodies, not the caller's list. These are disposed by the
            // using declaration only after every track has been read.
            bodies = contourGeometry;
            var conv = new SketchConverter();
            foreach (var body in bodies)
            {
                if (body?.Shape is null)
                    continue;
                List<LaserTrack> tracks;
                // A body that fails to convert is skipped, and the remaining bodies still add
                // their points.
                try { tracks = conv.ConvertBodyToTracks(body); }
                catch { continue; }
                foreach (var t in tracks)
                {
                    // Delay, input-wait and output-write tracks have no motion, so they add no
                    // points.
                    if (t is null || t.IsDelayOnly || t.IsInputWait || t.IsOutputWrite || t.Points is null || t.Points.Count == 0)
                        continue;
                    // Repeating the first point gives a straight jump from the previous track's
                    // end to this track's start. For example, A ending at (5,0) followed by B
                    // [(10,0),(10,5)] gives …(5,0),(10,0),(10,0),(10,5).
                    if (points.Count > 0)
                        points.Add(t.Points[0]);
                    foreach (var p in t.Points)
                        points.Add(p);
                    // A closed track whose first and last points differ by more than 1e-6 in X or
                    // Y gets its first point appended, so the drawn loop closes.
                    if (t.IsClosed && t.Points.Count > 1)
                    {
                        var first = t.Points[0];
                        var last = t.Points[t.Points.Count - 1];
                        if (Math.Abs(first.X - last.X) > 1e-6 || Math.Abs(first.Y - last.Y) > 1e-6)
                            points.Add(first);
                    }
                }
            }
            if (points.Count <= MaxPreviewPointCount)
                return points;
            return DownsamplePreviewPoints(points);
        }

        /// <summary>直接把 SketchConverter 生成的轨迹转为预览轮廓。</summary>
        public static List<Pnt> TracksToContourOutline(IEnumerable<LaserTrack>? tracks)
        {
            // Uses the same joining and closing rules as BodiesToContourOutline, but reads tracks
            // that were already converted.
            var points = new List<Pnt>();
            if (tracks is null)
                return points;
            foreach (LaserTrack? track in tracks)
            {
                if (track is null || track.IsDelayOnly || track.IsInputWait || track.IsOutputWrite
                    || track.Points is null || track.Points.Count == 0)
                {
                    continue;
                }
                if (points.Count > 0)
                    points.Add(track.Points[0]);
                foreach (Pnt p in track.Points)
                    points.Add(new Pnt(p.X, p.Y, 0.0));
                if (track.IsClosed && track.Points.Count > 1)
                {
                    Pnt first = track.Points[0];
                    Pnt last = track.Points[track.Points.Count - 1];
                    if (Math.Abs(first.X - last.X) > 1e-6 || Math.Abs(first.Y - last.Y) > 1e-6)
                        points.Add(new Pnt(first.X, first.Y, 0.0));
                }
            }
            if (points.Count <= MaxPreviewPointCount)
                return points;
            return DownsamplePreviewPoints(points);
        }

        /// <summary>
        /// The point limit shared by the contour builders. Larger lists are thinned by
        /// DownsamplePreviewPoints.
        /// </summary>
        const int MaxPreviewPointCount = 2000;

        /// <summary>
        /// Keeps every step-th point, where step is the ceiling of count/2000. For 4500 points,
        /// step is 3, giving indices 0, 3, …, 4497, which is 1500 points. Index 4499 is then
        /// appended, for 1501. Callers pass only lists longer than the limit, so sampled is never
        /// empty.
        /// </summary>
        static List<Pnt> DownsamplePreviewPoints(List<Pnt> points)
        {
            // Integer ceiling division. For 2001 points, step is 2 and index 2000 is kept, so no
            // end point is appended.
            int step = (points.Count + 2000 - 1) / 2000;
            // Capacity 2001 covers the most samples plus the appended end point.
            var sampled = new List<Pnt>((MaxPreviewPointCount + 1));
            for (int i = 0; i < points.Count; i += step)
                sampled.Add(points[i]);
            Pnt lastSampled = sampled[sampled.Count - 1];
            Pnt modelEnd = points[points.Count - 1];
            // The model's final point is kept if sampling skipped it, compared in X/Y within 1e-9,
            // so the preview ends where the path ends.
            if (Math.Abs(lastSampled.X - modelEnd.X) > 1e-9 || Math.Abs(lastSampled.Y - modelEnd.Y) > 1e-9)
                sampled.Add(modelEnd);
            return sampled;
        }

        /// <summary>把离线预览计划中的打标折线转换为预览轮廓点列。</summary>
        internal static List<Pnt> PreviewPlanToContourOutline(RotaryOfflinePreviewPlan? plan)
        {
            // Only Mark steps add points. Polylines are joined by repeating their first point but
            // are never closed, and copied points get Z set to 0.
            var points = new List<Pnt>();
            if (plan?.Steps is null)
                return points;
            foreach (RotaryOfflinePreviewStep? step in plan.Steps)
            {
                if (step?.Kind != RotaryOfflinePreviewStepKind.Mark || step.MarkPolylines is null)
                    continue;
                foreach (IReadOnlyList<Pnt> polyline in step.MarkPolylines)
                {
                    if (polyline is null || polyline.Count == 0)
                        continue;
                    if (points.Count > 0)
                        points.Add(polyline[0]);
                    foreach (Pnt point in polyline)
                        points.Add(new Pnt(point.X, point.Y, 0.0));
                }
            }
            if (points.Count <= MaxPreviewPointCount)
                return points;
            return DownsamplePreviewPoints(points);
        }

        /// <summary>触发停止红光，不等待完成。</summary>
        public static void StopRedLight()
        {
            // Fire-and-forget. StopRedLightObservedAsync catches every exception, so the discarded
            // task never faults unobserved.
            _ = StopRedLightObservedAsync();
        }

        /// <summary>
        /// 停止预览。成功返回 null；失败时把错误文案交给 <paramref name="publishFailure"/> 并返回其结果。
        /// </summary>
        public static async Task<string?> StopRedLightAsync(Func<string, string> publishFailure)
        {
            // publishFailure is required because both failure paths return its result.
            ArgumentNullException.ThrowIfNull(publishFailure);
            // With an SOLROVIA service and a Cc3d output, that output reports failures itself. SOLROVIA
            // without an output falls through and counts as stopped.
            if (LaserHardwareServiceFactory.Instance is SOLROVIALaserHardwareService
                && RotaryCc3dOutputHost.Current is { } output)
            {
                // The output receives publishFailure and reports failures itself.
                // ConfigureAwait(true) continues on the caller's context.
                return await output.StopPreviewWithFeedbackAsync(publishFailure).ConfigureAwait(true);
            }

            try
            {
                await StopRedLightAsync().ConfigureAwait(true);
                return null;
            }
            catch (Exception ex)
            {
                // Whatever publishFailure returns becomes the result, so a caller can tell success
                // (null) from failure.
                return publishFailure(OperatorErrorText.Format(ex));
            }
        }

        /// <summary>
        /// 异步版：SOLROVIA 等待 Cc3d 预览停止；其余服务直接调用其 StopRedLight。
        /// </summary>
        public static async Task StopRedLightAsync()
        {
            // The factory instance is read again in the else branch, so a service that is null at
            // that point is skipped.
            if (LaserHardwareServiceFactory.Instance is SOLROVIALaserHardwareService)
            {
                if (RotaryCc3dOutputHost.Current is { } output)
                    await output.StopPreviewAsync().ConfigureAwait(false);
            }
            else
                LaserHardwareServiceFactory.Instance?.StopRedLight();
        }

        /// <summary>
        /// 停红光供<b>启动打标前</b>使用，且必须等到预览真正停稳。
        /// SOLROVIA 等待 Cc3d 预览停止；其余服务等待 <c>IsRedLightRunning</c> 变为 false。
        ///
        /// 返回 null 表示成功；否则返回经 <paramref name="publishFailure"/> 处理的错误文案，
        /// 调用方应中止打标。
        /// </summary>
        public static async Task<string?> StopForMarkingAsync(
            ILaserHardwareService? service,
            Func<string, string> publishFailure,
            CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(publishFailure);
            // The cancellation token is passed to the output as well, so cancelling aborts the
            // wait.
            if (service is SOLROVIALaserHardwareService && RotaryCc3dOutputHost.Current is { } output)
                return await output.StopPreviewWithFeedbackAsync(publishFailure, ct).ConfigureAwait(true);

            string? error = await StopForMarkingAsync(service, ct).ConfigureAwait(true);
            // Null or empty means success and is returned unchanged. Any other text is routed
            // through publishFailure.
            return string.IsNullOrEmpty(error) ? error : publishFailure(error);
        }

        /// <summary>
        /// Returns null when stopped, or error text otherwise. Cancellation is rethrown rather than
        /// turned into text, so callers can tell an abort from a failure.
        /// </summary>
        public static async Task<string?> StopForMarkingAsync(
            ILaserHardwareService? service,
            CancellationToken ct = default)
        {
            // SOLROVIA with no Cc3d output counts as already stopped.
            if (service is SOLROVIALaserHardwareService)
            {
                try
                {
                    if (RotaryCc3dOutputHost.Current is { } output)
                        await output.StopPreviewAsync(ct).ConfigureAwait(false);
                    return null;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    return OperatorErrorText.Format(ex);
                }
            }

            // A null service, or one whose red light is not running, counts as stopped without
            // sending a stop.
            if (service is null || !service.IsRedLightRunning)
                return null;
            try
            {
                service.StopRedLightForMarking();
                // Polls every 25 ms for up to 8 seconds, which is about 320 checks, until
                // IsRedLightRunning turns false.
                var deadline = DateTime.UtcNow.AddSeconds(8);
                while (service.IsRedLightRunning && DateTime.UtcNow < deadline)
                {
                    // Checks cancellation on each pass. Task.Delay also watches the token, so
                    // cancelling during the delay stops the wait at once.
                    ct.ThrowIfCancellationRequested();
                    await Task.Delay(25, ct).ConfigureAwait(false);
                }
                // If the red light is still running at the deadline, the timeout text is returned
                // so the caller does not start marking.
                return service.IsRedLightRunning ? AxisSettingsText.T("RotaryCc3dPreviewStopTimeout") : null;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                return OperatorErrorText.Format(ex);
            }
        }

        /// <summary>
        /// Exceptions are formatted and dropped here because no caller awaits this task.
        /// </summary>
        private static async Task StopRedLightObservedAsync()
        {
            try { await StopRedLightAsync().ConfigureAwait(true); }
            catch (Exception ex) { OperatorErrorText.Format(ex); }
        }

        /// <summary>
        /// 把预览轮廓点按振镜标定做最终坐标变换：先以"轮廓中心"为基点，
        /// 径向拉伸（X 用缩放 X、Y 用缩放 Y），再整体平移 X/Y 偏移。
        /// </summary>
        private static List<Pnt> ApplyConfiguredTransform(
            ILaserHardwareService service,
            IReadOnlyList<Pnt> outline,
            out double speedMmPerSec)
        {
            // GetOrCreateValue gives an unconfigured service the defaults instead of failing.
            PreviewSettings settings = PreviewSettingsByService.GetOrCreateValue(service);
            double offsetX, offsetY, scaleX, scaleY;
            lock (settings)
            {
                speedMmPerSec = settings.SpeedMmPerSec;
                offsetX = settings.OffsetX;
                offsetY = settings.OffsetY;
                scaleX = settings.ScaleX;
                scaleY = settings.ScaleY;
            }
            // A speed that is NaN, infinite, negative or above 10000 mm/s falls back to 3000.
            // Non-finite offsets and scales fall back to 0 and 1.
            if (!double.IsFinite(speedMmPerSec) || speedMmPerSec < 0.0 || speedMmPerSec > 10000.0)
                speedMmPerSec = 3000.0;
            if (!double.IsFinite(offsetX)) offsetX = 0.0;
            if (!double.IsFinite(offsetY)) offsetY = 0.0;
            if (!double.IsFinite(scaleX)) scaleX = 1.0;
            if (!double.IsFinite(scaleY)) scaleY = 1.0;

            // The scale pivot is the bounding-box centre, not the point average.
            double minX = double.PositiveInfinity, maxX = double.NegativeInfinity;
            double minY = double.PositiveInfinity, maxY = double.NegativeInfinity;
            foreach (var p in outline)
            {
                minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X);
                minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y);
            }
            double cx = (minX + maxX) * 0.5;
            double cy = (minY + maxY) * 0.5;

            var transformed = new List<Pnt>(outline.Count);
            foreach (var p in outline)
            {
                // For X from 0 to 10, scaleX 1.1 and offsetX 2, cx is 5. So 10 becomes 12.5 and 0
                // becomes 1.5: width 11, now centred at 7. A negative scale mirrors the outline
                // about the centre.
                double nx = (p.X - cx) * scaleX + cx + offsetX;
                double ny = (p.Y - cy) * scaleY + cy + offsetY;
                // The output drops Z and uses the plane at 0.
                transformed.Add(new Pnt(nx, ny, 0.0));
            }
            return transformed;
        }

        /// <summary>
        /// 把单个 TopoDS_Shape 的边缘转为轮廓折线点列；点数超过上限时降采样。失败返回空列表。
        /// </summary>
        public static List<Pnt> ShapeToContourOutline(TopoDS_Shape? shape)
        {
            // Uses the same track filtering, joining and closing as BodiesToContourOutline. Any
            // exception during conversion gives a new empty list, never a partial one.
            var points = new List<Pnt>();
            if (shape is null)
                return points;
            try
            {
                var conv = new SketchConverter();
                List<LaserTrack> tracks = conv.ConvertShapeToTracks(shape, default);
                foreach (var t in tracks)
                {
                    if (t is null || t.IsDelayOnly || t.IsInputWait || t.IsOutputWrite || t.Points is null || t.Points.Count == 0)
                        continue;
                    if (points.Count > 0)
                        points.Add(t.Points[0]);
                    foreach (var p in t.Points)
                        points.Add(p);
                    if (t.IsClosed && t.Points.Count > 1)
                    {
                        var first = t.Points[0];
                        var last = t.Points[t.Points.Count - 1];
                        if (Math.Abs(first.X - last.X) > 1e-6 || Math.Abs(first.Y - last.Y) > 1e-6)
                            points.Add(first);
                    }
                }
            }
            catch (Exception)
            {
                return new List<Pnt>();
            }

            // This local constant hides the class constant with the same value. The thinning below
            // matches DownsamplePreviewPoints.
            const int MaxPreviewPointCount = 2000;
            if (points.Count <= MaxPreviewPointCount)
                return points;
            int step = (points.Count + MaxPreviewPointCount - 1) / MaxPreviewPointCount;
            var sampled = new List<Pnt>((MaxPreviewPointCount + 1));
            for (int i = 0; i < points.Count; i += step)
                sampled.Add(points[i]);
            Pnt lastSampled = sampled[sampled.Count - 1];
            Pnt modelEnd = points[points.Count - 1];
            if (Math.Abs(lastSampled.X - modelEnd.X) > 1e-9 || Math.Abs(lastSampled.Y - modelEnd.Y) > 1e-9)
                sampled.Add(modelEnd);
            return sampled;
        }

        /// <summary>
        /// 包围盒近似。失败返回空列表。
        /// </summary>
        public static List<Pnt> ShapeToOutline(TopoDS_Shape? shape)
        {
            var points = new List<Pnt>();
            if (shape is null)
                return points;
            try
            {
                var bnd = new Bnd_Box();
                // Grows the empty box to cover the shape. A shape with no geometry leaves the box
                // void.
                BRepBndLib.Add(shape, bnd);
                if (bnd.IsVoid())
                    return points;
                double xmin = 0, ymin = 0, zmin = 0, xmax = 0, ymax = 0, zmax = 0;
                bnd.Get(ref xmin, ref ymin, ref zmin, ref xmax, ref ymax, ref zmax);
                // Five points trace the XY rectangle at Z 0, with the first corner repeated to
                // close it. The shape's Z range is ignored.
                points.Add(new Pnt(xmin, ymin, 0.0));
                points.Add(new Pnt(xmax, ymin, 0.0));
                points.Add(new Pnt(xmax, ymax, 0.0));
                points.Add(new Pnt(xmin, ymax, 0.0));
                points.Add(new Pnt(xmin, ymin, 0.0));
            }
            catch (Exception)
            {
            }
            return points;
        }
    }
}
