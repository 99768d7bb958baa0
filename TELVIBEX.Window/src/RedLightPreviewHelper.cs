/*
 * Starts a red-light pointer preview of the visible workspace geometry, blocks on a modal progress
 * dialog until it ends, and returns how long it ran. LaunchPreview branches on the hardware
 * service. The SOLROVIA service takes the CC3D path: SelectCc3dPreviewBodies, then
 * BuildCc3dPreviewGroups and BuildNormalThreeDOutlineTracks, then the main window's looping
 * hardware preview. Every other service gets a flat point list from BuildOutline and runs it with
 * StartRedLight and StopRedLight. Both builders trace either per-body contours or an XY bounding
 * rectangle, cap the result at 2000 points, then scale it about its XY centre and shift it by the
 * configured offset.
 */
using TELVIBEX.Core;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Laser;
using TELVIBEX.Common;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.Usb;
using TELVIBEX.Laser.Protocol.SOLROVIA;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;
using RibbonTabItem = Fluent.RibbonTabItem;
namespace TELVIBEX.Window;

/// <summary>
/// 红光预览共享 helper。
/// 持有速度范围常量和 LaunchPreview 入口（含前置校验）。
/// </summary>
internal static class RedLightPreviewHelper
{
    /// <summary>
    /// Inclusive mm/s range checked by both launch paths and by BuildCc3dPreviewGroups; 0 is
    /// accepted here but raised to 1 when CC3D pen groups are built.
    /// </summary>
    public const double MinSpeedMmPerSec = 0.0;
    public const double MaxSpeedMmPerSec = 10000.0;

    /// <summary>
    /// The pattern yields false for a null body or non-mesh shape; matching bodies are traced by
    /// projecting their triangles instead of through SketchConverter.
    /// </summary>
    private static bool IsReferenceMesh(Body? body)
    {
        // Deep-laser models contain the same MeshShape as a red-pointer reference, so
        // carry the distinction on the Body instead of requiring the mesh to be 2D.
        return body?.Shape is MeshShape { ImageWidthMm: <= 0 }
            && !WorkspaceController.IsDeepEngravingModel(body);
    }

    /// <summary>
    /// Returns an empty list when the workspace or model is null; with selectedOnly false, selected
    /// stays null and every visible body is a candidate.
    /// </summary>
    internal static List<Body> SelectCc3dPreviewBodies(
        WorkspaceController workspace,
        bool selectedOnly)
    {
        var model = workspace?.Workspace?.Model;
        if (model == null)
            return new List<Body>();

        // Preserve normal 3D triangles as the outline source. Reference meshes
        // deliberately participate too, because their contour is the outline.
        var selected = selectedOnly
            ? workspace.Selection.SelectedEntities.OfType<Body>().ToHashSet()
            : null;
        // Normal 3D artwork is kept only if the workspace currently shows it.
        var contourBodies = MainWindow.SelectNormalThreeDArtwork(model, selected, selectedOnly)
            .Where(workspace.IsEntityVisibleInWorkspace)
            .ToList();
        // Reference meshes are only traced when no normal 3D artwork qualifies, so a scene with
        // both outlines just the normal solids.
        if (contourBodies.Count > 0)
            return contourBodies;

        // No normal solid is a valid reference-only preview state.
        return model
            .OfType<Body>()
            .Where(body => (selected == null || selected.Contains(body))
                           && workspace.IsEntityVisibleInWorkspace(body)
                           && IsReferenceMesh(body))
            .ToList();
    }

    /// <summary>
    /// Throws on null settings or a non-finite or out-of-range speed, then forces every track into
    /// one zero-delay, single-pass run at the preview speed inside one zero-power pen group.
    /// </summary>
    internal static List<TELVIBEXPenGroup> BuildCc3dPreviewGroups(
        ConfigParametersSettings settings,
        IReadOnlyList<Body> bodies)
    {
        if (settings == null)
            throw new ArgumentNullException(nameof(settings));
        if (!Double.IsFinite(settings.RedLightSpeedMmPerSec)
            || settings.RedLightSpeedMmPerSec < MinSpeedMmPerSec
            || settings.RedLightSpeedMmPerSec > MaxSpeedMmPerSec)
            throw new ArgumentOutOfRangeException(nameof(settings.RedLightSpeedMmPerSec));

        // Speed 0 is legal by range but becomes 1 mm/s so no track moves at zero speed; for
        // example 0.4 becomes 1.0 and 250 stays 250.
        var previewSpeed = Math.Max(1.0, settings.RedLightSpeedMmPerSec);
        // Global red offset/scale match the legacy geometry pipeline and the TELVIBEX
        // hardware red pointer. The XYZ pointer keeps its own Z.
        var tracks = BuildNormalThreeDOutlineTracks(
            settings.RedLightStyle,
            bodies,
            settings.RedLightOffsetXMm,
            settings.RedLightOffsetYMm,
            settings.RedLightScaleX,
            settings.RedLightScaleY);
        // Overrides all per-track timing, so the pointer moves at one speed with no delays, one
        // pass and no dot, gray or point-cloud handling.
        foreach (var track in tracks)
        {
            track.MarkSpeed = track.JumpSpeed = previewSpeed;
            track.JumpDelay = track.MarkDelay = track.PolyDelay = 0;
            track.LaserOnDelay = track.LaserOffDelay = 0;
            track.Passes = 1;
            track.IsDotMode = track.AdjustPowerByGray = track.IsPointCloud = false;
        }

        // Fewer than 2 points in total leaves nothing to trace; the caller reports an empty list
        // as "no bodies".
        if (tracks.Sum(t => t.Points.Count) < 2)
            return new List<TELVIBEXPenGroup>();

        return new List<TELVIBEXPenGroup>
        {
            new()
            {
                // Power is 0 because the group only drives the pointer along the outline; both
                // speeds use the preview speed.
                Label = "CC3D XYZ red-pointer outline",
                PowerPercent = 0,
                SpeedMmPerS = previewSpeed,
                JumpSpeedMmPerS = previewSpeed,
                FrequencyHz = 20000,
                PulseWidthUs = 1,
                ContinuousWave = false,
                LaserOnDelayUs = 0,
                EndWaitUs = 0,
                Tracks = tracks
            }
        };
    }

    /// <summary>
    /// Returns TimeSpan.Zero on every early exit. Otherwise it returns the time from a successful
    /// hardware start until the dialog closes. The service busy and ready checks in LaunchPreview
    /// are not run on this path.
    /// </summary>
    private static TimeSpan LaunchCc3dPreview(
        System.Windows.Window owner,
        ConfigParametersSettings settings,
        Action? onPreviewStarted)
    {
        var window = MainWindow.Current;
        var board = LaserHardwareServiceFactory.BoardManager.ActiveBoard;
        if (window == null || board == null)
        {
            ShowInfo(owner, Strings.RedLight_StartFailed);
            return TimeSpan.Zero;
        }
        // Validated here so the user sees a message; BuildCc3dPreviewGroups would throw for the
        // same values.
        if (!Double.IsFinite(settings.RedLightSpeedMmPerSec)
            || settings.RedLightSpeedMmPerSec < MinSpeedMmPerSec
            || settings.RedLightSpeedMmPerSec > MaxSpeedMmPerSec)
        {
            ShowInfo(owner, string.Format(Strings.RedLight_SpeedOutOfRange,
                MinSpeedMmPerSec, MaxSpeedMmPerSec));
            return TimeSpan.Zero;
        }

        // Every visible body, not just the selection; a missing InteractiveContext gives a null
        // workspace, an empty list and the NoBodies message.
        var bodies = SelectCc3dPreviewBodies(InteractiveContext.Current?.WorkspaceController, false);
        var groups = BuildCc3dPreviewGroups(settings, bodies);
        if (groups.Count == 0)
        {
            ShowInfo(owner, Strings.RedLight_NoBodies);
            return TimeSpan.Zero;
        }

        // A failed start returns Zero without calling ShowInfo here.
        if (!window.TryStartNormalThreeDHardwarePreview(
            board,
            groups,
            loop: true,
            out var run,
            builtinRedLightMode: settings.BuiltinRedLightMode))
            return TimeSpan.Zero;
        // Prefers the run's own completion task and falls back to the window's shared one.
        var completion = run?.Completion ?? window.NormalThreeDHardwareRunCompletion;
        // Timing starts only after the hardware preview has started, so setup time is excluded.
        var sw = DateTime.UtcNow;
        try
        {
            // A throw from this callback is not caught here, but the finally block still stops the
            // preview.
            onPreviewStarted?.Invoke();
            CreateCc3dPreviewDialog(window, owner, run, completion, () => board.Service.IsLaserReady)
                .ShowDialog();
        }
        finally
        {
            // Keeps the looping preview from outliving the dialog, including when the callback or
            // dialog throws.
            if (!completion.IsCompleted)
                window.TryStopNormalThreeDHardwarePreview(false);
        }
        return DateTime.UtcNow - sw;
    }

    /// <summary>
    /// The dialog counts as running while completion is unfinished, and its stop action calls
    /// TryStopNormalThreeDHardwarePreview. An Escape handler is attached only when an owned run
    /// exists.
    /// </summary>
    internal static ProcessingProgressDialog CreateCc3dPreviewDialog(
        MainWindow window,
        System.Windows.Window owner,
        NormalThreeDCc3dRunCoordinator.OwnedRun? run,
        Task completion,
        Func<bool> getLaserReady) =>
        new(owner,
            Strings.RedLight_Previewing,
            () => !completion.IsCompleted,
            () => window.TryStopNormalThreeDHardwarePreview(false),
            getLaserReady)
        {
            EscapeStopAction = run == null
                ? null
                : () => window.TryStopPreviewFromEscape(run)
        };

    /// <summary>
    /// 启动红光预览。返回实际预览时长。
    /// 如果硬件未就绪、没有 body、或参数非法，返回 TimeSpan.Zero 并弹出提示。
    /// </summary>
    /// <param name="onPreviewStarted">
    /// 硬件预览成功启动后回调（跳转到红光状态页的钩子）。由调用方传入。
    /// </param>
    /// <remarks>
    /// 该方法没有启动前预热 delay。
    /// </remarks>
    public static TimeSpan LaunchPreview(System.Windows.Window owner, ConfigParametersSettings cfg, Action? onPreviewStarted = null)
    {
        // SOLROVIA goes straight to the CC3D path, which skips the gate, readiness, processing and
        // running checks below.
        var svc = LaserHardwareServiceFactory.Instance;
        if (svc is SOLROVIALaserHardwareService)
            return LaunchCc3dPreview(owner, cfg, onPreviewStarted);

        // Refuses while another laser operation holds the launch gate or the mark loop is busy.
        if (LaserOperationLaunchGate.IsHeld || svc.MarkLoopBusy)
        {
            ShowInfo(owner, Strings.RedLight_PreviewMarkingActive);
            return TimeSpan.Zero;
        }

        // No ShowInfo call here; only Zero is returned.
        if (!HardwareNotification.RequireDeviceReady(svc, owner))
        {
            return TimeSpan.Zero;
        }

        // Same range as the CC3D path, compared inclusively at both ends.
        if (cfg.RedLightSpeedMmPerSec < MinSpeedMmPerSec || cfg.RedLightSpeedMmPerSec > MaxSpeedMmPerSec)
        {
            ShowInfo(owner, string.Format(Strings.RedLight_SpeedOutOfRange, MinSpeedMmPerSec, MaxSpeedMmPerSec));
            return TimeSpan.Zero;
        }

        // Marking in progress and an already-running red light get different messages.
        if (svc.IsProcessing)
        {
            ShowInfo(owner, Strings.RedLight_PreviewMarkingActive);
            return TimeSpan.Zero;
        }

        if (svc.IsRedLightRunning)
        {
            ShowInfo(owner, Strings.RedLight_PreviewBusy);
            return TimeSpan.Zero;
        }

        // Takes visibility from Body.IsVisible in document order, not from workspace visibility or
        // the selection.
        var bodies = GetAllVisibleBodies();
        if (bodies.Count == 0)
        {
            ShowInfo(owner, Strings.RedLight_NoBodies);
            return TimeSpan.Zero;
        }

        // An outline under 2 points reuses the NoBodies message, covering bodies that produced no
        // usable geometry.
        var outline = BuildOutline(cfg.RedLightStyle, bodies, cfg.RedLightOffsetXMm, cfg.RedLightOffsetYMm, cfg.RedLightScaleX, cfg.RedLightScaleY);
        if (outline.Count < 2)
        {
            ShowInfo(owner, Strings.RedLight_NoBodies);
            return TimeSpan.Zero;
        }

        var sw = DateTime.UtcNow;
        bool started = false;
        string? startFailure = null;
        try
        {
            // A failure to apply calibration is swallowed, and the start still goes ahead.
            try { svc.Calibration = cfg.ToCalibrationParams(); } catch { }
            started = svc.StartRedLight(outline, cfg.BuiltinRedLightMode, true, cfg.RedLightSpeedMmPerSec);
        }
        catch (Exception ex)
        {
            // The exception text is appended to the StartFailed notification; with no exception,
            // only the plain message is shown.
            startFailure = ex.Message;
        }

        if (!started)
        {
            HardwareNotification.Notify(
                string.IsNullOrEmpty(startFailure)
                    ? Strings.RedLight_StartFailed
                    : Strings.RedLight_StartFailed + ": " + startFailure,
                TELVIBEX.Core.Hardware.HardwareEventLevel.Error, owner,
                Tr.T("RedLight_PreviewDialogTitle"));
            return TimeSpan.Zero;
        }

        // The timer restarts only after a confirmed start, so the returned duration covers the
        // preview itself.
        sw = DateTime.UtcNow;

        // 调用方可选地在预览真正启动后做 UI 过渡动作（如跳到「红光指向」状态页）。
        try { onPreviewStarted?.Invoke(); } catch { }

        // 阻塞等待：弹进度对话框，用户点击停止 → StopRedLight
        try
        {
            // The dialog polls IsRedLightRunning to know when to close, and its stop button calls
            // StopRedLight.
            var dialog = new ProcessingProgressDialog(owner,
                Strings.RedLight_Previewing,
                isStillRunning: () => svc.IsRedLightRunning,
                stopAction: () => svc.StopRedLight(),
                getLaserReady: () => svc.IsLaserReady);
            dialog.ShowDialog();
        }
        catch { }

        // Stops the red light however the dialog ended, including when the dialog threw; stop
        // errors are ignored.
        try { if (svc.IsRedLightRunning) svc.StopRedLight(); } catch { }
        return DateTime.UtcNow - sw;
    }

    /// <summary>
    /// 构建红光外轮廓点列表:
    /// - BoundingBox: 用所有可见体的 BRep 包围盒算出闭合矩形（世界坐标），z=0。
    /// - Contour: SketchConverter.ConvertBodyToTracks 把每个 body 转成轨迹，按顺序拼接成单条路径。
    /// 然后整体应用偏移与缩放（绕外接中心）。
    /// </summary>
    public static List<Pnt> BuildOutline(
        RedLightStyle style, IReadOnlyList<Body> bodies,
        double offsetX, double offsetY, double scaleX, double scaleY)
    {
        // Only the contour style prepares the bodies' contour geometry.
        using var contourGeometry = style == RedLightStyle.Contour
            ? RedLightContourGeometry.PrepareBodies(bodies, CreateContourAllocationCheck())
            : null;
        // Only Contour style swaps in the prepared geometry; the using declaration disposes it
        // when the method returns, after the outline is built.
        if (contourGeometry != null)
            bodies = contourGeometry;

        var pts = style == RedLightStyle.BoundingBox
            ? BuildBoundingBoxOutline(bodies)
            : BuildContourOutline(bodies);

        // A short outline is logged and returned unscaled; callers check Count < 2 themselves.
        if (pts.Count < 2)
        {
            HardwareRuntimeLog.Write("RedLight.OutlineUnrecognized",
                "No usable red-light outline was produced.",
                new Dictionary<string, object?>
                {
                    ["style"] = style,
                    ["bodyCount"] = bodies?.Count ?? 0,
                    ["outlinePointCount"] = pts.Count
                });
            return pts;
        }

        // The centre is the midpoint of the XY extents, so scaling keeps the outline centred
        // before the offset moves it.
        var (cx, cy) = ComputeCenter(pts);

        var result = new List<Pnt>(pts.Count);
        foreach (var p in pts)
        {
            // Example: x spans 0..10, so cx = 5; with scaleX 2 and offsetX 1, x = 10 maps to
            // (10-5)*2+5+1 = 16 and x = 0 maps to -4. Z is always written as 0.
            double nx = (p.X - cx) * scaleX + cx + offsetX;
            double ny = (p.Y - cy) * scaleY + cy + offsetY;
            result.Add(new Pnt(nx, ny, 0));
        }
        return result;
    }

    /// <summary>
    /// Builds the XYZ red-pointer outline tracks, capped at 2000 points, with the
    /// global offset and scale applied about the outline center.
    /// </summary>
    public static List<LaserTrack> BuildNormalThreeDOutlineTracks(
        RedLightStyle style, IReadOnlyList<Body> bodies,
        double offsetX, double offsetY, double scaleX, double scaleY)
    {
        // Contour geometry is prepared even for BoundingBox style, because the box is derived from
        // the contour tracks.
        using var contourGeometry = RedLightContourGeometry.PrepareBodies(
            bodies, CreateContourAllocationCheck());
        var contours = BuildNormalThreeDContourTracks(contourGeometry);
        if (contours.Count == 0)
            return contours;
        var outlineSource = contours;
        // If the box can't be built, for example because of non-finite extents, the contours are
        // used instead.
        if (style == RedLightStyle.BoundingBox &&
            TryBuildXyBoundingBoxTrack(contours, out var box))
            outlineSource = new List<LaserTrack> { box };

        // Cap the point count while keeping each track's first and last point.
        var sourceTracks = LimitNormalThreeDTrackPoints(outlineSource, 2000);
        // All capped points are pooled, so one shared centre is used for every track.
        var source = sourceTracks.Where(track => track?.Points is not null).SelectMany(track => track.Points).ToList();
        if (source.Count == 0)
            return new List<LaserTrack>();

        // Computed after capping, so the centre comes from the points that are actually sent.
        var (cx, cy) = ComputeCenter(source);
        foreach (var track in sourceTracks)
        {
            for (int index = 0; index < track.Points.Count; index++)
            {
                var point = track.Points[index];
                double outx = (point.X - cx) * scaleX + cx + offsetX;
                double outy = (point.Y - cy) * scaleY + cy + offsetY;
                // Writes into the tracks returned by LimitNormalThreeDTrackPoints, which come from
                // DeepClone calls. Z is kept, unlike BuildOutline.
                track.Points[index] = new Pnt(outx, outy, point.Z);
            }
        }

        return sourceTracks;
    }

    /// <summary>
    /// Bodies are converted one at a time. A SurfaceMappingException aborts the whole build; any
    /// other conversion error is logged and that body skipped. Kept tracks are unfilled geometry
    /// tracks with at least 2 points. They get 2.5D heights resolved, consecutive duplicates
    /// removed and closed loops explicitly closed, and exact duplicates are dropped across all
    /// bodies.
    /// </summary>
    private static List<LaserTrack> BuildNormalThreeDContourTracks(IReadOnlyList<Body> bodies)
    {
        var converter = new SketchConverter();
        var result = new List<LaserTrack>();
        // Drop tracks with exactly the same closed state and coordinates.
        var seenGeometries = new HashSet<LaserTrack>(OutlineGeometryComparer.Instance);
        var checkAllocation = CreateContourAllocationCheck();
        foreach (var body in bodies ?? Array.Empty<Body>())
        {
            List<LaserTrack>? tracks;
            try
            {
                tracks = IsReferenceMesh(body)
                    ? BuildReferenceMeshContours(body, checkAllocation)
                    : converter.ConvertBodyToTracks(body);
            }
            catch (TELVIBEX.Core.Auxiliary.SurfaceMappingException)
            {
                // Rethrown so a surface mapping failure stops the preview instead of silently
                // dropping the body.
                throw;
            }
            catch (Exception ex)
            {
                HardwareRuntimeLog.Write("RedLight.BodyConversionException",
                    "Body-to-track conversion failed while building the CC3D red-pointer outline.",
                    MarkGeometryDiagnostics.CaptureBody(body),
                    ex);
                continue;
            }

            // Only unfilled geometry remains: hatch fills, delay-only, input-wait and output-write
            // tracks, and tracks under 2 points are excluded.
            var contourTracks = tracks?
                .Where(track => track != null
                                && track.FillStyle == TELVIBEX.Core.Shapes.HatchStyle.None
                                && !track.IsDelayOnly
                                && !track.IsInputWait
                                && !track.IsOutputWrite
                                && track.Points?.Count >= 2)
                .ToArray();
            if (contourTracks == null || contourTracks.Length == 0)
            {
                continue;
            }

            foreach (var sourceTrack in contourTracks)
            {
                // The clone keeps the source track's settings, but its points are rebuilt below.
                var projectedTrack = sourceTrack.DeepClone();
                projectedTrack.Points.Clear();
                foreach (var point in sourceTrack.Points)
                {
                    // When the track has an Object25DHeightMm value, Z is replaced by
                    // ResolveObject25DOutputHeight for that value; otherwise the point is used as
                    // is.
                    var projected = sourceTrack.Object25DHeightMm is { } order
                        ? new Pnt(point.X, point.Y, MainWindow.ResolveObject25DOutputHeight(point.Z, order))
                        : point;
                    // Collapses consecutive points within 1e-9 on every axis; for example A, A, B
                    // becomes A, B.
                    if (projectedTrack.Points.Count > 0
                        && SamePoint(projectedTrack.Points[^1], projected))
                        continue;
                    projectedTrack.Points.Add(projected);
                }

                // A track that collapses to one point is dropped.
                if (projectedTrack.Points.Count < 2)
                    continue;

                // Strip engraving metadata; the preview only traces the geometry.
                projectedTrack.EngravingStage = null;
                projectedTrack.Object25DHeightMm = null;
                projectedTrack.AnchorIndices = null;
                projectedTrack.CornerIndices = null;
                projectedTrack.PointGrayscales = null;
                projectedTrack.IsPointCloud = false;
                projectedTrack.IsDotMode = false;
                projectedTrack.Passes = 1;
                // Appends the start point so the closing segment is traced, unless the track
                // already ends there.
                if (projectedTrack.IsClosed
                    && !SamePoint(projectedTrack.Points[0], projectedTrack.Points[^1]))
                    projectedTrack.Points.Add(projectedTrack.Points[0]);

                // The set spans all bodies and uses exact comparison after closing. The same loop
                // produced twice is dropped, but one starting at another vertex is kept.
                if (!seenGeometries.Add(projectedTrack))
                    continue;

                result.Add(projectedTrack);
            }
        }

        return result;
    }

    /// <summary>
    /// Projects the outline of the reference mesh in world coordinates and
    /// places it at the mesh's top height.
    /// </summary>
    private static List<LaserTrack> BuildReferenceMeshContours(
        Body body, Action<ulong> checkAllocation)
    {
        // The cast holds because this is only called for bodies that IsReferenceMesh accepted.
        var triangles = ((MeshShape)body.Shape!).Triangles;
        if (triangles is null || triangles.Count == 0)
            return new List<LaserTrack>();

        // Charges 256 bytes per triangle against the address-space budget; the checked multiply
        // throws OverflowException instead of wrapping.
        checkAllocation(checked((ulong)triangles.Count * 256ul));
        var transform = body.GetTransformation();
        double topHeight = double.NegativeInfinity;
        // The Select is deferred, so topHeight reaches the mesh's maximum Z only as the triangles
        // are enumerated. The value read when points are built depends on ProjectModelOutline
        // having consumed the sequence first.
        var transformedTriangles = triangles.Select(triangle =>
        {
            var p0 = triangle.Item1.Transformed(transform);
            var p1 = triangle.Item2.Transformed(transform);
            var p2 = triangle.Item3.Transformed(transform);
            topHeight = Math.Max(topHeight, Math.Max(p0.Z, Math.Max(p1.Z, p2.Z)));
            return (p0, p1, p2);
        });
        var outlines = TELVIBEX.Core.Relief.ReliefSlicer.ProjectModelOutline(
            transformedTriangles, Trsf.Identity, true);
        return outlines
            .Select(path =>
            {
                // Coordinates are interleaved x,y pairs: [x0, y0, x1, y1] gives two points, both
                // placed at topHeight.
                var coordinates = path.Coordinates;
                var points = new List<Pnt>(coordinates.Length / 2);
                for (int i = 0; i < coordinates.Length; i += 2)
                    points.Add(new Pnt(coordinates[i], coordinates[i + 1], topHeight));
                return new LaserTrack { Points = points, IsClosed = path.IsClosed };
            })
            .ToList();
    }

    /// <summary>
    /// Returns false when there are fewer than 2 points or any extreme is non-finite. Otherwise it
    /// returns a closed 5-point rectangle at the highest Z, cloned from the first track with at
    /// least 2 points so that track's settings carry over.
    /// </summary>
    internal static bool TryBuildXyBoundingBoxTrack(
        IReadOnlyList<LaserTrack> contours, out LaserTrack? box)
    {
        box = null;
        var points = contours.Where(track => track?.Points is not null)
            .SelectMany(track => track.Points).ToList();
        if (points.Count < 2)
            return false;
        double xMin = points.Min(point => point.X), xMax = points.Max(point => point.X);
        double yMin = points.Min(point => point.Y), yMax = points.Max(point => point.Y);
        // Example: points (0,0,1) and (4,3,2) give the box (0,0,2), (4,0,2), (4,3,2), (0,3,2),
        // (0,0,2).
        double z = points.Max(point => point.Z);
        if (!double.IsFinite(xMin) || !double.IsFinite(xMax)
            || !double.IsFinite(yMin) || !double.IsFinite(yMax) || !double.IsFinite(z))
            return false;

        // The red pointer is an XY outline, so Z is constrained to one value.
        box = contours.First(track => track?.Points?.Count >= 2).DeepClone();
        // Anchor, corner and grayscale indices from the template track are cleared below, because
        // they refer to its old points.
        box.IsClosed = true;
        box.Points = new List<Pnt>
        {
            new(xMin, yMin, z), new(xMax, yMin, z), new(xMax, yMax, z), new(xMin, yMax, z), new(xMin, yMin, z)
        };
        box.AnchorIndices = null;
        box.CornerIndices = null;
        box.PointGrayscales = null;
        return true;
    }

    /// <summary>
    /// Drops tracks under 2 points and clones the rest, returning them unchanged when the total is
    /// within maxPoints. Otherwise the track count is thinned first, then a shared stride is raised
    /// until the sampled total fits.
    /// </summary>
    private static List<LaserTrack> LimitNormalThreeDTrackPoints(
        IReadOnlyList<LaserTrack> source, int maxPoints)
    {
        var tracks = source.Where(track => track?.Points?.Count >= 2)
            .Select(track => track.DeepClone()).ToList();
        int sourcePointCount = tracks.Sum(track => track.Points.Count);
        if (sourcePointCount <= maxPoints)
            return tracks;

        // Too many tracks: keep an evenly spaced subset first.
        int baseTrackLimit = Math.Max(1, maxPoints / 2);
        // Example with maxPoints 2000: the limit is 1000 tracks, and 2500 tracks give step
        // ceil(2500/1000) = 3, keeping indices 0, 3, ..., 2499, which is 834 tracks.
        if (tracks.Count > baseTrackLimit)
        {
            // Ceiling division, so the kept tracks never exceed baseTrackLimit.
            int retainedTrackStep = (tracks.Count + baseTrackLimit - 1) / baseTrackLimit;
            tracks = tracks.Where((_, index) => index % retainedTrackStep == 0)
                .Take(baseTrackLimit).ToList();
        }

        // The starting stride is the ceiling of total/maxPoints; for example 9000 points and a
        // 2000 cap give 5.
        int stride = Math.Max(1, (tracks.Sum(track => track.Points.Count) + maxPoints - 1) / maxPoints);
        // Ends because every track keeps only its two endpoints once the stride passes its length.
        // At most maxPoints/2 tracks then give at most maxPoints points (for an even cap).
        while (true)
        {
            var result = new List<LaserTrack>(tracks.Count);
            int totalPoints = 0;
            foreach (var originalTrack in tracks)
            {
                var track = originalTrack.DeepClone();
                // Sample every stride-th inner point; the last point is added once afterwards.
                var sampled = new List<Pnt> { originalTrack.Points[0] };
                // Example: 10 points with stride 3 keep indices 0, 3 and 6, then add the last
                // point 9, giving 4 points.
                for (int index = stride; index < originalTrack.Points.Count - 1; index += stride)
                    sampled.Add(originalTrack.Points[index]);
                sampled.Add(originalTrack.Points[^1]);
                track.Points = sampled;
                track.AnchorIndices = null;
                track.CornerIndices = null;
                track.PointGrayscales = null;
                result.Add(track);
                totalPoints += sampled.Count;
            }
            if (totalPoints <= maxPoints)
                return result;
            stride++;
        }
    }

    /// <summary>
    /// Per-axis tolerance of 1e-9; used for duplicate removal and loop closing in the CC3D path.
    /// </summary>
    private static bool SamePoint(Pnt left, Pnt right) =>
        Math.Abs(left.X - right.X) <= 1e-9
        && Math.Abs(left.Y - right.Y) <= 1e-9
        && Math.Abs(left.Z - right.Z) <= 1e-9;

    /// <summary>
    /// Each call creates an independent check with its own baseline. Each check compares one
    /// request's byte count against the budget, not a running total.
    /// </summary>
    private static Action<ulong> CreateContourAllocationCheck()
    {
        ProcessAddressSpaceSnapshot? baseline = null;
        return bytes =>
        {
            // Captured lazily on the first check and reused by every later check from the same
            // closure.
            baseline ??= ProcessAddressSpaceGuard.CaptureCurrent();
            // The free address space captured at the first check is the budget.
            if (bytes > baseline.Value.TotalFreeBytes)
                throw new OutOfMemoryException("Red-light contours exceed available address space.");
        };
    }

    /// <summary>
    /// Two tracks are equal only when IsClosed matches and the ordered points match exactly;
    /// double.Equals also treats NaN as equal to NaN.
    /// </summary>
    private sealed class OutlineGeometryComparer : IEqualityComparer<LaserTrack>
    {
        internal static OutlineGeometryComparer Instance { get; } = new();

        /// <summary>
        /// Assumes both arguments and their point lists are non-null, as they are for tracks added
        /// in BuildNormalThreeDContourTracks.
        /// </summary>
        public bool Equals(LaserTrack? left, LaserTrack? right)
        {
            if (left!.IsClosed != right!.IsClosed || left.Points.Count != right.Points.Count)
                return false;
            for (int i = 0; i < left.Points.Count; i++)
            {
                var l = left.Points[i];
                var r = right.Points[i];
                if (!l.X.Equals(r.X) || !l.Y.Equals(r.Y) || !l.Z.Equals(r.Z))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Hashes the same fields Equals compares, in order, so equal tracks always hash alike.
        /// </summary>
        public int GetHashCode(LaserTrack track)
        {
            var hash = new HashCode();
            hash.Add(track.IsClosed);
            foreach (var point in track.Points)
            {
                hash.Add(point.X);
                hash.Add(point.Y);
                hash.Add(point.Z);
            }
            return hash.ToHashCode();
        }
    }

    /// <summary>
    /// 把每个 body 的轨迹点按顺序拼接成单条路径，后续轨迹之前先加入其起点作为跳转；
    /// 超过 2000 点时按步长抽样。
    /// 全局偏移与缩放由调用方后置应用。
    /// </summary>
    private static List<Pnt> BuildContourOutline(IReadOnlyList<Body> bodies)
    {
        // Joins every track into one path, adding each later track's start point before its
        // points. Closed tracks are closed if their ends differ by more than 1e-6 in X or Y.
        // Bodies are converted with SketchConverter regardless of reference-mesh status.
        var converter = new SketchConverter();
        var result = new List<Pnt>();

        foreach (var body in bodies)
        {
            List<LaserTrack> tracks;
            try
            {
                tracks = converter.ConvertBodyToTracks(body);
            }
            catch (TELVIBEX.Core.Auxiliary.SurfaceMappingException)
            {
                throw;
            }
            catch (Exception ex)
            {
                HardwareRuntimeLog.Write("RedLight.BodyConversionException",
                    "Body-to-track conversion failed while building the red-light outline.",
                    MarkGeometryDiagnostics.CaptureBody(body),
                    ex);
                continue;
            }

            // Logged only; the body contributes nothing and the loop moves on.
            if (tracks.Count == 0)
            {
                HardwareRuntimeLog.Write("RedLight.BodyUnrecognized",
                    "Body produced no tracks for the red-light outline.",
                    MarkGeometryDiagnostics.CaptureBody(body, tracks));
            }

            foreach (var track in tracks)
            {
                // Skips control tracks and tracks with no points; single-point tracks still
                // contribute.
                if (track == null || track.IsDelayOnly || track.IsInputWait || track.IsOutputWrite || track.Points == null || track.Points.Count == 0)
                {
                    continue;
                }

                // 非首条轨迹先加入其起点作为跳转。
                if (result.Count > 0)
                {
                    result.Add(track.Points[0]);
                }

                foreach (var point in track.Points)
                {
                    result.Add(point);
                }

                // 闭合轮廓补回起点。
                if (track.IsClosed && track.Points.Count > 1)
                {
                    var first = track.Points[0];
                    var last = track.Points[^1];
                    // Only X and Y are compared, at 1e-6, a looser test than SamePoint.
                    if (Math.Abs(first.X - last.X) > 1e-6 || Math.Abs(first.Y - last.Y) > 1e-6)
                    {
                        result.Add(first);
                    }
                }
            }
        }

        // The cap is 2000 points, the same as the CC3D path.
        if (result.Count <= 2000)
        {
            return result;
        }

        // 超过 2000 点时按步长抽样并保留尾点。
        int stride = (result.Count + 2000 - 1) / 2000;
        // Example: 4500 points give stride 3 and indices 0..4497, which is 1500 samples. Index
        // 4499 is missed, so the last point is appended for 1501.
        var sampled = new List<Pnt>(2001);
        for (int i = 0; i < result.Count; i += stride)
        {
            sampled.Add(result[i]);
        }

        // Keeps the path ending where it really ends, even when the stride skips the final point.
        var preserveLast = result[^1];
        var currentLast = sampled[^1];
        if (Math.Abs(currentLast.X - preserveLast.X) > 1e-9 || Math.Abs(currentLast.Y - preserveLast.Y) > 1e-9)
        {
            sampled.Add(preserveLast);
        }

        return sampled;
    }

    /// <summary>
    /// 用所有可见体 BRep 的合并包围盒（含偏转变换后的世界坐标）生成闭合矩形，z=0。
    /// </summary>
    private static List<Pnt> BuildBoundingBoxOutline(IReadOnlyList<Body> bodies)
    {
        // An empty result makes BuildOutline log the outline as unrecognized.
        var result = new List<Pnt>();

        // The rectangle is in world XY at Z 0, closed by repeating the first corner.
        if (!TryGetWorldBoundingBox(bodies, out double xMin, out double yMin, out double xMax, out double yMax))
        {
            return result;
        }

        result.Add(new Pnt(xMin, yMin, 0));
        result.Add(new Pnt(xMax, yMin, 0));
        result.Add(new Pnt(xMax, yMax, 0));
        result.Add(new Pnt(xMin, yMax, 0));
        result.Add(new Pnt(xMin, yMin, 0));

        return result;
    }

    /// <summary>
    /// 合并所有可见体的世界坐标包围盒（计入各自的 body.GetTransformation() 偏转）。
    /// 输出 X/Y 上的最小/最大值.
    /// </summary>
    private static bool TryGetWorldBoundingBox(
        IReadOnlyList<Body> bodies,
        out double xMin, out double yMin, out double xMax, out double yMax)
    {
        // The outputs are zeroed so they are defined even when false is returned.
        xMin = yMin = xMax = yMax = 0;
        var combined = new Bnd_Box();
        bool hasAny = false;

        foreach (var body in bodies)
        {
            // Bodies without an engraving BRep are logged and left out of the box.
            var shape = body?.Shape?.GetEngravingBRep();
            if (shape == null)
            {
                HardwareRuntimeLog.Write("RedLight.BoundingBoxBodyUnrecognized",
                    "Body has no geometry for the red-light bounding box.",
                    MarkGeometryDiagnostics.CaptureBody(body));
                continue;
            }

            var trsf = body!.GetTransformation();
            // Moving by the body transform puts every shape in world coordinates before the boxes
            // are merged.
            var located = shape.Moved(new TopLoc_Location(trsf));
            BRepBndLib.Add(located, combined);
            hasAny = true;
        }

        // False when no body had geometry or the merged box is still empty.
        if (!hasAny || combined.IsVoid())
        {
            return false;
        }

        double zMin = 0, zMax = 0;
        // The Z extents are read and discarded; only X and Y are returned.
        combined.Get(ref xMin, ref yMin, ref zMin, ref xMax, ref yMax, ref zMax);
        return true;
    }

    /// <summary>
    /// Midpoint of the XY extents, not the centroid: x values 0, 2, 10 give 5, not 4. Both callers
    /// pass only non-empty sequences.
    /// </summary>
    private static (double cx, double cy) ComputeCenter(IEnumerable<Pnt> pts)
    {
        double minX = double.MaxValue, minY = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue;
        foreach (var p in pts)
        {
            if (p.X < minX) minX = p.X;
            if (p.X > maxX) maxX = p.X;
            if (p.Y < minY) minY = p.Y;
            if (p.Y > maxY) maxY = p.Y;
        }
        return ((minX + maxX) * 0.5, (minY + maxY) * 0.5);
    }

    // ===== 共享辅助 =====

    private static List<Body> GetAllVisibleBodies()
    {
        // A missing context or document gives an empty list.
        var list = new List<Body>();
        var ctx = InteractiveContext.Current;
        if (ctx?.Document == null) return list;
        foreach (var e in ctx.Document)
        {
            // Keeps only visible bodies with a shape, in document order.
            if (e is Body b && b.IsVisible && b.Shape != null)
                list.Add(b);
        }
        return list;
    }

    private static void ShowInfo(System.Windows.Window owner, string message)
    {
        // Publishes the message as an error after OperatorErrorText formatting; the owner window
        // is not passed to the feedback.
        MarkingOperationFeedback.Publish(
            OperatorErrorText.ForDisplay(message),
            isError: true);
    }
}
