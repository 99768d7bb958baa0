/*
 * Checks, before export, that the laser samples of a rotary-surface job lie on a visible front
 * face of their bound 3D model. Validate first walks each source shape tree to collect the target
 * body ids named by custom backing models and to count shapes with no such binding. It then builds
 * one raycaster per target and replays each segment's track vertices and interpolated edge points
 * in the unrotated pose, casting toward the laser. Occlusion, bad geometry, an off-surface point
 * when no shape is unbound, or exceeding the shared sample budget throws
 * InvalidOperationException; otherwise counts and a notice are returned, and the raycasters are
 * disposed on every exit path.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using TELVIBEX.Core;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis;

/// <summary>
/// 曲面非遮挡是可导出能力的必备条件，不允许用显式选项跳过或把 MarkOnly 探针冒充为通过。
/// </summary>
public static class RotarySurfaceVisibility
{
    /// <summary>
    /// Cap on samples checked in one Validate call, shared by vertices and interpolated edge points
    /// across all segments; going past it throws instead of continuing.
    /// </summary>
    private const long MaxSampleCount = 2_000_000;

    /// <summary>
    /// Convenience overload returning only the notice text; its parameter order puts options before
    /// segments, and it uses the default document-based target lookup.
    /// </summary>
    public static string Validate(
        IReadOnlyList<Body> sources,
        RotarySurfaceFocusOptions options,
        IReadOnlyList<RotarySurfaceSegment> segments,
        CancellationToken ct = default)
        => Validate(sources, segments, options, ct).Notice;

    /// <summary>
    /// Returns the target count, the verified and unverified sample counts, the unbound shape count
    /// and a notice; a failed check throws instead of returning.
    /// </summary>
    public static RotarySurfaceVisibilityResult Validate(
        IReadOnlyList<Body> sources,
        IReadOnlyList<RotarySurfaceSegment> segments,
        RotarySurfaceFocusOptions options,
        CancellationToken ct = default,
        Func<Guid, Body?>? resolveTarget = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        // When the feature is off or the source is not Z, an all-zero result with an empty notice
        // is returned before sources and segments are even null-checked.
        if (!options.Enabled || options.Source != RotarySurfaceSource.Z) return new(0, 0, 0, 0, string.Empty);
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(segments);
        options.Validate();
        options = options.Clone();
        ct.ThrowIfCancellationRequested();
        // Without a caller-supplied resolver, ids are looked up in the current document; a missing
        // context or document yields null, which later raises the missing-target error.
        resolveTarget ??= static id =>
            CoreContext.Current?.Document?.FindInstance(id) as Body;

        // Distinct target body ids, so shapes bound to the same body share one raycaster.
        var targetIds = new HashSet<Guid>();
        // Holds the shapes on the current recursion path by reference; entries are removed in
        // finally, so a shape reached through two branches is allowed while a true cycle throws.
        var visiting = new HashSet<Shape>(ReferenceEqualityComparer.Instance);
        var pens = CoreContext.Current?.Document?.Pens;
        // 仅参与镭射的绑定图形才决定曲面可见性：排除禁用笔的图形，防止其被判为未绑定而拒绝导出。
        int unbound = 0;
        // Walks one shape tree; bm is the nearest enabled 3D model on the path, and pen is the
        // effective pen, replaced by each group child's own pen number.
        void Collect(Shape root, Shape shape, int pen, BackingModel? inherited, int depth)
        {
            ct.ThrowIfCancellationRequested();
            if (shape == null || !ObjectMarkingParticipation.Participates(root, shape)) return;
            if (depth > 64 || !visiting.Add(shape))
                throw new InvalidOperationException("曲面图形嵌套无法解析。");
            try
            {
                // A shape's own enabled Model3D overrides the inherited one, so children of a
                // 3D-enabled group inherit its binding unless they carry their own.
                BackingModel? bm = shape is IEngravable e && e.Engraving?.Enable3D == true
                                   && e.Engraving.Model3D != null
                    ? e.Engraving.Model3D
                    : inherited;
                if (shape is Group2D group)
                {
                    foreach (var child in group.Children)
                        if (child?.Shape != null)
                            Collect(root, child.Shape, child.PenNumber, bm, depth + 1);
                    return;
                }
                // Array shapes are checked once through their source shape with the parent's pen;
                // the repeated copies are not walked separately.
                if (shape is MatrixArrayShape matrix)
                {
                    Collect(root, matrix.SourceShape, pen, bm, depth + 1);
                    return;
                }
                if (shape is RingArrayShape ring)
                {
                    Collect(root, ring.SourceShape, pen, bm, depth + 1);
                    return;
                }
                // 使用已禁用笔的图形不再让曲面可见性失败；
                // 其余图形仍须由下方 BackingModel 强制要求 Model3D 绑定目标。
                if (shape is IEngravable && pens?.GetPen(pen)?.IsEnabled == false) return;
                if (bm is CustomBackingModel custom)
                {
                    // 空 Guid 是坏的持久状态，不能仅凭 EntityStore 计数伪装成可见性已校验。
                    if (custom.TargetBodyGuid == Guid.Empty)
                        throw new InvalidOperationException("三维图形的目标模型绑定为空，请重新投影。");
                    targetIds.Add(custom.TargetBodyGuid);
                    return;
                }
                // Leaves with no backing model or a non-custom one count as unbound; this count
                // later decides whether off-surface samples throw or are only counted as
                // unverified.
                unbound++;
            }
            finally { visiting.Remove(shape); }
        }
        // Each body starts a walk with itself as root, its own pen and no inherited model.
        foreach (Body body in sources)
            if (body?.Shape != null) Collect(body.Shape, body.Shape, body.PenNumber, null, 0);

        var targets = new List<FrozenSurfaceRaycaster>(targetIds.Count);
        try
        {
            foreach (Guid id in targetIds)
            {
                ct.ThrowIfCancellationRequested();
                Body? target = resolveTarget(id);
                if (target?.Shape == null)
                    throw new InvalidOperationException("找不到图形绑定的目标模型，请恢复模型或重新投影。");
                // Only solids and meshes are accepted as ray-cast targets; any other shape type
                // aborts validation.
                if (target.Shape.ShapeType is not (ShapeType.Solid or ShapeType.Mesh))
                    throw new InvalidOperationException("图形绑定的目标不是可检验遮挡的实体或网格。");
                SurfaceMeshMemoryBudget.EnsureForTarget(target);
                TopoDS_Shape? brep = target.Shape.GetBRep();
                if (brep == null || target.Shape.HasErrors)
                    throw new InvalidOperationException("目标模型几何无效，无法核对曲面可见性。");
                // 这些 raycaster 持有原生 Occt 资源，由下方 try/finally 确保任何路径都释放。
                targets.Add(new FrozenSurfaceRaycaster(brep, target.GetTransformation(), options.SurfaceToleranceMm));
            }

            // These counters span all segments; visited counts every checked sample, while
            // verified and unverified count only samples that reached a decision.
            long verified = 0, unverified = 0, visited = 0;
            int segmentIndex = 0;
            foreach (var segment in segments)
            {
                // Skipped segments still advance segmentIndex, so the 1-based number in error
                // messages matches the position in the list.
                if (segment == null || segment.MotionOnly) { segmentIndex++; continue; }
                if (!double.IsFinite(segment.AngleDegrees)) throw new InvalidOperationException("曲面分段旋转角无效。");
                // The angle is negated to undo the segment rotation: a 90° segment gives -π/2
                // radians, mapping points back to the unrotated pose.
                double angle = -segment.AngleDegrees * Math.PI / 180.0;
                var inverse = new Trsf();
                // Any axis value other than X or Z falls back to Y.
                Dir axis = options.Axis switch
                {
                    RotarySurfaceAxis.X => Dir.DX,
                    RotarySurfaceAxis.Z => Dir.DZ,
                    _ => Dir.DY
                };
                inverse.SetRotation(new Ax1(new Pnt(options.AxisOriginX, options.AxisOriginY,
                    options.AxisOriginZ), axis), angle);
                // 每段只计算一次视线向量，避免逐采样重复变换。局部接近 +Z 镜头方向。
                Dir towardsLaser = Dir.DZ.Transformed(inverse);

                void Check(Pnt opticalPoint)
                {
                    ct.ThrowIfCancellationRequested();
                    // The pre-increment counts this sample before the test, so the 2,000,001st
                    // sample throws.
                    if (++visited > MaxSampleCount)
                        throw new InvalidOperationException("曲面可见性采样超过 x86 点数范围，请拆分加工图形。");
                    if (!double.IsFinite(opticalPoint.X) || !double.IsFinite(opticalPoint.Y) || !double.IsFinite(opticalPoint.Z))
                        throw new InvalidOperationException("曲面轨迹包含无效坐标。");
                    // With no bound targets nothing can be verified, so each sample is only
                    // counted.
                    if (targets.Count == 0) { unverified++; return; }
                    // The optical Z offset is removed first, then the inverse rotation maps the
                    // point into the model's original pose.
                    Pnt original = new Pnt(opticalPoint.X, opticalPoint.Y, opticalPoint.Z - options.OpticalZOffsetMm)
                        .Transformed(inverse);
                    double front = double.NegativeInfinity;
                    double surfaceDistance = double.PositiveInfinity;
                    // 对每个目标都判定是否被更前的表面遮挡；任一目标被挡即报错，
                    // 不让后续目标的遮挡被静默忽略。
                    foreach (var target in targets)
                    {
                        // Targets the ray misses are ignored; if none intersect, front stays
                        // negative infinity and the distance positive infinity, so the sample is
                        // neither occluded nor verified.
                        SurfaceRayObservation observation = target.Observe(original, towardsLaser);
                        if (!observation.HasIntersection) continue;
                        front = Math.Max(front, observation.FrontOffsetMm);
                        surfaceDistance = Math.Min(surfaceDistance, observation.SurfaceDistanceMm);
                    }
                    double tolerance = options.SurfaceToleranceMm;
                    string Evidence() => FormattableString.Invariant(
                        $"原姿态点=({original.X:F6},{original.Y:F6},{original.Z:F6}) mm，最前交点偏差={front:F6} mm，表面距离={surfaceDistance:F6} mm，容差={tolerance:F6} mm");
                    if (front > tolerance)
                        throw new InvalidOperationException(
                            $"第 {segmentIndex + 1} 段在旋转 {segment.AngleDegrees:0.###}° 后存在背面或被遮挡轨迹（前方表面约 {front:0.###} mm）。请缩小分段宽度、核对物理轴心或调整图形位置。{Evidence()}");
                    // 原姿态点必须实际落在绑定表面上。失败会阻断导出。
                    if (surfaceDistance <= tolerance) { verified++; return; }
                    // A sample matching no surface fails only when every participating shape is
                    // bound; otherwise it may come from an unbound shape and is counted
                    // unverified.
                    if (unbound == 0)
                        throw new InvalidOperationException(
                            $"第 {segmentIndex + 1} 段轨迹与绑定模型的最前表面不吻合，无法确认可见；请重新投影并核对轴心和高度基准。{Evidence()}");
                    unverified++;
                }
                // 仅对实际打标路径采样；输入等待和输出写入不是对象轨迹，不能判成背面。
                foreach (var group in segment.Groups)
                foreach (var track in group?.Tracks ?? new List<LaserTrack>())
                    if (track is { IsInputWait: false, IsOutputWrite: false, Points: not null })
                    {
                        for (int i = 0; i < track.Points.Count; i++) Check(track.Points[i]);

                        // 顶点之外还必须沿实际轨迹线段插值验证；
                        // 否则可见顶点之间穿过背面的线段无法被发现。
                        if (targets.Count == 0 || track.IsDotMode || track.IsPointCloud || track.Points.Count < 2) continue;
                        // Closed tracks add the edge from the last point back to the first, so
                        // three closed points give three edges.
                        int edgeCount = track.Points.Count - 1 + (track.IsClosed ? 1 : 0);
                        // Interpolation spacing equals the surface tolerance, floored at 0.01.
                        double sampleStep = Math.Max(0.01, options.SurfaceToleranceMm);
                        for (int edge = 0; edge < edgeCount; edge++)
                        {
                            Pnt a = track.Points[edge];
                            Pnt b = track.Points[(edge + 1) % track.Points.Count];
                            // Example: a 1.0 edge with 0.1 spacing gives 10 steps and interior
                            // samples at ratios 0.1 through 0.9; a zero-length edge gives 0 steps
                            // and no samples.
                            double stepsDouble = Math.Ceiling(a.Distance(b) / sampleStep);
                            // 顶点已各自计数一次，线段插值只能使用剩余预算。
                            if (!double.IsFinite(stepsDouble) || stepsDouble > MaxSampleCount - visited)
                                throw new InvalidOperationException("曲面可见性采样超过 x86 点数范围，请拆分加工图形。");
                            // The check above also keeps this cast within int range.
                            int steps = (int)stepsDouble;
                            // Steps run from 1 to steps minus 1, so the endpoints, already checked
                            // as vertices, are not sampled twice.
                            for (int step = 1; step < steps; step++)
                            {
                                double ratio = (double)step / steps;
                                Check(new Pnt(
                                    a.X + (b.X - a.X) * ratio,
                                    a.Y + (b.Y - a.Y) * ratio,
                                    a.Z + (b.Z - a.Z) * ratio));
                            }
                        }
                    }
                segmentIndex++;
            }

            // The notice is non-empty whenever any sample is unverified or any shape unbound; a
            // fully verified run returns an empty notice.
            string notice = unbound > 0 || unverified > 0
                ? $"已对 {targets.Count} 个绑定模型核对 {verified} 个轨迹采样；{unverified} 个采样缺少可关联的实体表面，未完成模型遮挡核对。"
                : string.Empty;
            return new(targets.Count, verified, unverified, unbound, notice);
        }
        finally
        {
            // Runs on success and on every exception, including a failure while building a later
            // target, so raycasters already created are disposed.
            foreach (FrozenSurfaceRaycaster target in targets) target.Dispose();
        }
    }
}
