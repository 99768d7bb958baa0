/*
 * Projects planar contours onto target shapes, either straight down along Z (through a mesh height
 * projector or exact BRep ray casts) or wrapped radially around the X axis. Edges are sampled by
 * DiscretizeAdaptive, each sample is mapped onto the target, large XY jumps split the samples into
 * runs, and each run becomes polygon edges or one polyline edge in a compound. ProjectForEngraving
 * chooses between a backing model's chart mapping and ordinary Z projection, and writes results
 * and flags back onto the CustomBackingModel. Exact BRep work runs inside a SurfaceCoatWorkspace
 * with periodic CheckProgress calls, while mesh and wrap work use Parallel loops that report
 * through callbacks and thread-safe collections.
 */
using System;
using System.Collections.Generic;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Threading;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace TELVIBEX.Core.Auxiliary
{
    /// <summary>
    /// Holds no mutable static fields; every method works only on its arguments, its locals and the
    /// constants below.
    /// </summary>
    public static class ProjectionHelper
    {
        /// <summary>
        /// Height added to exact BRep hit points when the target's own top-level type is a solid;
        /// ProjectRecoveredPlanarTracks opts out through exactSurfaceHeight, and the mesh path
        /// never adds it.
        /// </summary>
        public const double LegacyBrepProjectionDisplayLiftMm = 0.015;
        /// <summary>
        /// Compared in squared form (9e-6) against the gap between a curve's parameter-midpoint
        /// point and its chord midpoint in RecursiveSubdivide.
        /// </summary>
        private const double CurvePrecision = 0.003; // 曲率误差阈值 3 μm
        private const double CurveMaxStep = 0.5;     // 最大步长限制 0.5 mm
        /// <summary>
        /// Squared 2D distance, a gap of 2 units, between consecutive raw samples above which the
        /// wrap edge processors end the current run; AddToSegment keeps its own equal 2.0 limit.
        /// </summary>
        private const double XYGapToleranceSq = 4.0;

        /// <summary>
        /// Throws on a null target, then applies the same face test that ProjectOnShapeCore uses to
        /// choose the mesh projector.
        /// </summary>
        public static bool IsMeshProjectionTarget(TopoDS_Shape target)
        {
            ArgumentNullException.ThrowIfNull(target);
            return IsMeshShape(target);
        }

        /// <summary>
        /// Only a shape whose top-level type is itself a solid gets the lift; a compound or shell
        /// that contains solids returns 0.0.
        /// </summary>
        public static double OrdinaryProjectionDisplayLift(TopoDS_Shape target)
        {
            ArgumentNullException.ThrowIfNull(target);
            return target.ShapeType() == TopAbs_ShapeEnum.TopAbs_SOLID
                ? LegacyBrepProjectionDisplayLiftMm
                : 0.0;
        }

        /// <summary>
        /// Returns the target faces whose XY bounds come within 1.0 of the source's XY bounds, plus
        /// faces whose bounds cannot be read, in a new compound; null when the source has no valid
        /// bounds or preparation failed.
        /// </summary>
        internal static TopoDS_Shape SelectExactProjectionFaces(
            TopoDS_Shape target,
            TopoDS_Shape source)
        {
            using var prepared = PrepareExactProjectionFaces(target, source);
            if (prepared is null) return null;

            // The compound belongs to this method until it is returned; a failure while adding
            // faces disposes it before rethrowing.
            var result = new TopoDS_Compound();
            try
            {
                using var builder = new BRep_Builder();
                builder.MakeCompound(result);
                foreach (var entry in prepared.Entries)
                    builder.Add(result, entry.Face);
                return result;
            }
            catch
            {
                result.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Pre-filters target faces by XY overlap so the exact ray projector loads only faces a
        /// vertical ray from the source could reach. Faces with unreadable bounds are kept rather
        /// than skipped. Cancellation propagates; any other failure yields null, after which
        /// ProjectOnShapeCore loads the whole target instead.
        /// </summary>
        internal static OrdinaryBrepRayProjector.PreparedFaces PrepareExactProjectionFaces(
            TopoDS_Shape target,
            TopoDS_Shape source)
        {
            OrdinaryBrepRayProjector.PreparedFaces prepared = null;
            try
            {
                using var sourceBox = new Bnd_Box();
                BRepBndLib.Add(source, sourceBox);
                var sourceBounds = OrdinaryBrepRayProjector.ExactXyBounds.Read(sourceBox);
                // Without a usable source extent nothing can be culled against, so null is
                // returned.
                if (!sourceBounds.Valid) return null;

                prepared = new OrdinaryBrepRayProjector.PreparedFaces();
                int reviewed = 0;
                // Each face is either handed to prepared or disposed in the finally below; added
                // records which one happened.
                foreach (TopoDS_Face face in target.Faces())
                {
                    bool added = false;
                    try
                    {
                        // order counts every reviewed face, kept or skipped, so it is the face's
                        // position in the target's enumeration; progress is checked on faces 0,
                        // 128, 256 and so on.
                        int order = reviewed++;
                        if ((order & 127) == 0) SurfaceCoatWorkspace.CheckProgress();
                        using var bounds = new Bnd_Box();
                        BRepBndLib.Add(face, bounds);
                        var faceBounds = OrdinaryBrepRayProjector.ExactXyBounds.Read(bounds);
                        if (faceBounds.Valid)
                        {
                            // Example: a source X range of 10..20 keeps a face spanning X
                            // 20.5..30, since 20.5 is not above 21, but drops a face that starts
                            // at 21.5.
                            const double padding = 1.0;
                            if (faceBounds.MaxX < sourceBounds.MinX - padding || faceBounds.MinX > sourceBounds.MaxX + padding ||
                                faceBounds.MaxY < sourceBounds.MinY - padding || faceBounds.MinY > sourceBounds.MaxY + padding)
                            {
                                continue;
                            }
                        }

                        prepared.Add(face, order, faceBounds);
                        added = true;
                    }
                    finally
                    {
                        // Skipped faces are released here; kept faces are left to prepared.
                        if (!added) face.Dispose();
                    }
                }
                return prepared;
            }
            catch (OperationCanceledException)
            {
                // Cancellation must reach the caller, so it is rethrown after the partial set is
                // released.
                prepared?.Dispose();
                throw;
            }
            catch
            {
                // Any other failure discards the partial set and reports "no prefilter" by
                // returning null.
                prepared?.Dispose();
                return null;
            }
        }

        /// <summary>
        /// Rejects a source whose transform tilts its local X or Y axis out of the XY plane, unless
        /// the binding has a face layout or maps in Projection or Coat mode. A null Mapping is
        /// neither of those modes, so it is still checked.
        /// </summary>
        internal static void ValidateSourcePlane(
            CustomBackingModel binding,
            Trsf sourceToWorld,
            Trsf? targetTransform)
        {
            // With a layout frame and a target transform, the check runs in the frame's canonical
            // coordinates: the source transform is composed with the inverse of the resolved
            // frame.
            var checkedTransform = sourceToWorld;
            if (binding.LayoutFrame != null && targetTransform.HasValue)
            {
                var localToCanonical = binding.LayoutFrame.Resolve(targetTransform.Value).Inverted();
                checkedTransform = localToCanonical.Multiplied(sourceToWorld);
            }
            // Value(3,1) and Value(3,2) are the Z components of the transformed X and Y axes;
            // either one above 1e-8 means the contour plane is not parallel to XY.
            if (binding.FaceLayout == null && binding.Mapping?.Mode is not
                (SurfaceMappingMode.Projection or SurfaceMappingMode.Coat) &&
                (Math.Abs(checkedTransform.Value(3, 1)) > 1e-8 ||
                 Math.Abs(checkedTransform.Value(3, 2)) > 1e-8))
            {
                throw new SurfaceMappingException(
                    "包覆图形应在 XY 排版平面内，请先恢复图形平面方向。");
            }
        }

        /// <summary>
        /// 按配置投射雕刻轮廓：
        ///   - 自定义背衬面带色图映射：按该映射投影
        ///   - 其他情况：沿 Z 向投影到被雕刻体表面
        /// </summary>
        public static TopoDS_Shape ProjectForEngraving(
            TopoDS_Shape targetLocal, TopoDS_Shape sourceLocal, EngravingConfig engraving,
            Trsf sourceToWorld)
        {
            // The tracing scope spans the whole projection, the chart mapping branch included.
            using var memory = SurfaceMemoryTrace.Begin("ProjectForEngraving");
            // A coat workspace is opened here only for a CustomBackingModel in Coat mode; the
            // ordinary BRep path opens another one inside ProjectOnShapeCore.
            var surfaceCoat = engraving?.Model3D is CustomBackingModel { Mapping: { Mode: SurfaceMappingMode.Coat } }
                ? SurfaceCoatWorkspace.Begin()
                : null;
            try
            {
                return ProjectForEngravingCore(targetLocal, sourceLocal, engraving, sourceToWorld);
            }
            catch (Exception ex)
            {
                // Failures are traced and recorded in the failure scope, then rethrown unchanged;
                // the finally still disposes the workspace.
                SurfaceMemoryTrace.Failure("projection.failed", ex);
                SurfaceMappingFailureScope.Record(ex);
                throw;
            }
            finally
            {
                surfaceCoat?.Dispose();
            }
        }

        /// <summary>
        /// Picks the result in this order: a still-current prepared document geometry, then
        /// prepared face-layout geometry, then a fresh chart-mapping projection; without chart
        /// mapping it falls back to ordinary Z projection in the target's local frame.
        /// </summary>
        private static TopoDS_Shape ProjectForEngravingCore(
            TopoDS_Shape targetLocal, TopoDS_Shape sourceLocal, EngravingConfig engraving,
            Trsf sourceToWorld)
        {
            var binding = engraving?.Model3D as CustomBackingModel;

            // ── 自定义背衬面 + 色图映射 ──────────────────
            if (binding is not null && binding.HasChartMapping)
            {
                // The target transform is looked up only to resolve the layout frame; when the
                // target body is not found, null skips the frame conversion.
                ValidateSourcePlane(
                    binding,
                    sourceToWorld,
                    CoreContext.Current.Document.FindInstance(binding.TargetBodyGuid) is Body targetBody
                        ? targetBody.GetTransformation()
                        : null);
                var preparedDocumentGeometry = binding.PreparedDocumentGeometry;
                if (preparedDocumentGeometry is not null)
                {
                    // The cached geometry is detached from the binding before it is checked, so it
                    // is used at most once and disposed by the using whether or not it is current.
                    binding.PreparedDocumentGeometry = null;
                    using (preparedDocumentGeometry)
                    {
                        // Only a cache built for this binding state and this sourceToWorld is
                        // reused; a stale one falls through to the later paths.
                        if (preparedDocumentGeometry.IsCurrent(binding, sourceToWorld))
                        {
                            binding.MappingSourcePoints = preparedDocumentGeometry.Points;
                            binding.MappingSourceIndices = preparedDocumentGeometry.Indices;
                            binding.ProjectionWasClipped = preparedDocumentGeometry.Clipped;
                            binding.RecordMappingCache();
                            // The moved result is taken before the using disposes the cached
                            // object.
                            return preparedDocumentGeometry.Geometry.Moved(
                                new TopLoc_Location(Trsf.Identity));
                        }
                    }
                }
                // Prepared face geometry is consumed the same way: detached from the binding, its
                // source points and indices moved onto the binding, and the prepared object
                // disposed after Moved returns.
                if (binding.FaceLayout != null && binding.PreparedFaceGeometry is not null)
                {
                    using var prepared = binding.PreparedFaceGeometry;
                    binding.PreparedFaceGeometry = null;
                    binding.MappingSourcePoints = binding.PreparedFaceSourcePoints;
                    binding.MappingSourceIndices = binding.PreparedFaceSourceIndices;
                    binding.RecordMappingCache();
                    return prepared.Moved(new TopLoc_Location(Trsf.Identity));
                }
                // Fresh chart mapping: the projector is built from the binding, and the points and
                // source indices that Project reports are stored on the binding for
                // RecordMappingCache.
                using var projector = SurfaceMappingProjector.FromBinding(binding);
                TopoDS_Shape result;
                IReadOnlyList<Pnt> points;
                IReadOnlyList<int> sourceIndices;
                try
                {
                    result = SurfaceMappingGeometry.Project(
                        sourceLocal, sourceToWorld, projector, out points,
                        out sourceIndices);
                }
                finally { binding.ProjectionWasClipped = projector.ProjectionWasClipped; }
                binding.MappingSourcePoints = points;
                binding.MappingSourceIndices = sourceIndices;
                binding.RecordMappingCache();
                return result;
            }

            // ── 不使用色图映射：按 XY 投影到体的上表面 ─────────────────
            int outside = 0; int hit = 0;
            // Coverage for the ordinary path; ProjectOnShapeCore hands its Hits to the BRep
            // projector and calls UseExactProjection on the BRep path.
            using var ordinaryCoverage = SurfaceMappingEvaluationScope.BeginOrdinaryProjection(targetLocal, engraving);
            // outside and hit are set from parallel callbacks, hence Interlocked and Volatile, and
            // each only goes from 0 to 1. compactOutput is true here, so failures other than
            // SurfaceMappingException are rethrown instead of becoming null.
            var ordinaryResult = ProjectOnShapeCore(targetLocal, sourceLocal, Trsf.Identity,
                () => Interlocked.Exchange(ref outside, 1), true, ordinaryCoverage, false,
                reportHit: () => Volatile.Write(ref hit, 1));
            // Coverage is completed only when a result exists and at least one sample really
            // landed on the target, not when every sample fell back to its original position.
            bool hasEligibleHit = ordinaryResult is not null && Volatile.Read(ref hit) != 0;
            if (hasEligibleHit) ordinaryCoverage?.Complete();
            // A backing model without chart mapping still gets the outside flag; its cache is
            // recorded only for a non-null result.
            if (engraving?.Model3D is CustomBackingModel uvBinding)
            {
                uvBinding.ProjectionHasOutsidePoints = outside != 0;
                if (ordinaryResult is not null)
                    uvBinding.RecordMappingCache(CoreContext.Current?.Document, hasEligibleHit);
            }
            return ordinaryResult;
        }

        /// <summary>
        /// 将 Body 的轮廓按其世界变换包裹到目标表面
        /// </summary>
        public static TopoDS_Shape WrapOnShape(TopoDS_Shape target, Body sourceBody)
        {
            // Moves the body's local BRep to its world placement and wraps it with an inferred
            // radius; returns null when either input or the BRep is missing.
            if (target is null || sourceBody is null) return null;

            var trsf = sourceBody.GetTransformation();
            var localShape = sourceBody.Shape?.GetBRep();
            if (localShape is null) return null;

            // 包裹前，将轮廓变换到自身世界坐标位置
            var movedShape = localShape.Moved(new TopLoc_Location(trsf));

            return WrapOnShape(target, movedShape, 0.0);
        }

        /// <summary>覆盖半径版（默认外表包裹）。</summary>
        public static TopoDS_Shape WrapOnShape(TopoDS_Shape target, TopoDS_Shape source, double overrideRadius = 0.0)
        {
            // Wraps onto the outermost analytic radius; overrideRadius is used only when the
            // target has no cylinder, cone or sphere face.
            if (target is null || source is null) return null;
            return WrapOnShape(target, source, preferInner: false, overrideRadius: overrideRadius);
        }

        /// <summary>
        /// 按基准半径将 2D 轮廓绕 X 轴包裹到目标表面，逐点径向射线求交。
        /// preferInner=true 时取最内侧曲面
        /// </summary>
        public static TopoDS_Shape WrapOnShape(
            TopoDS_Shape target, TopoDS_Shape source, bool preferInner, double overrideRadius = 0.0)
        {
            // Source X is read as arc length around the X axis and source Y as position along it;
            // each sample becomes a radial ray cast at the target. The reference radius only
            // converts X (and, on a sphere, Y too) into an angle; the 3D positions come from the
            // ray hits.
            if (target is null || source is null) return null;

            // 1. 推断基准半径（扫描 target 所有面确定极限值）
            double refRadius = 0.0;
            // The scan covers every cylinder, cone and sphere face; the outer wrap keeps the
            // largest radius and the inner wrap the smallest, ties keeping the first face found.
            // Example: radii 10, 12 and 8 give 12 outer and 8 inner.
            bool hasRef = false;
            bool targetIsSphere = false;
            
            bool targetIsMesh = IsMeshShape(target);

            Pnt sphCenter = new(0, 0, 0);
            foreach (TopoDS_Face face in target.Faces(parallel: true))
            {
                var adaptor = new BRepAdaptor_Surface(face);
                var type = adaptor.GetSurfaceType();
                double r = 0.0;
                bool isSphere = false;
                Pnt s_pt = new(0, 0, 0);

                if (type == GeomAbs_SurfaceType.GeomAbs_Cylinder)
                {
                    r = adaptor.Cylinder().Radius();
                }
                else if (type == GeomAbs_SurfaceType.GeomAbs_Cone)
                {
                    // A cone contributes its reference radius, one value for the whole tapered
                    // face.
                    r = adaptor.Cone().RefRadius();
                }
                else if (type == GeomAbs_SurfaceType.GeomAbs_Sphere)
                {
                    var sp = adaptor.Sphere();
                    r = sp.Radius();
                    isSphere = true;
                    // The sphere flag and centre follow whichever face currently supplies the
                    // radius, so sphere mapping is used only when a sphere's radius wins the scan.
                    s_pt = sp.Location();
                }
                else continue;

                // Radii of 1e-6 or less are ignored.
                if (r > 1e-6)
                {
                    if (hasRef)
                    {
                        if (preferInner ? r >= refRadius : r <= refRadius) continue;
                    }
                    refRadius = r;
                    hasRef = true;
                    targetIsSphere = isSphere;
                    sphCenter = s_pt;
                }
            }

            // Without an analytic face the radius is half the larger of the Y and Z box extents;
            // example: Y 0..40 and Z -5..15 give 40 and 20, so 20. A positive overrideRadius then
            // replaces this estimate, but never an analytic radius.
            bool noRef = !hasRef || refRadius < 1e-9;
            if (noRef)
            {
                var bbox = new Bnd_Box();
                // Mesh targets use the plain bounding box; BRep targets use the tighter optimal
                // box.
                if (targetIsMesh)
                    BRepBndLib.Add(target, bbox);
                else
                    BRepBndLib.AddOptimal(target, bbox);
                if (bbox.IsVoid()) return null;
                double xmin = 0, ymin = 0, zmin = 0, xmax = 0, ymax = 0, zmax = 0;
                bbox.Get(ref xmin, ref ymin, ref zmin, ref xmax, ref ymax, ref zmax);
                double dy = ymax - ymin;
                double dz = zmax - zmin;
                refRadius = Math.Max(dy, dz) / 2.0;
                if (refRadius < 1e-9) return null;
            }

            // 覆盖半径：无解析曲面时以外放值作为基准半径
            if (noRef && overrideRadius > 1e-9)
                refRadius = overrideRadius;

            // 标准包裹轴：沿 X 轴
            var axisOrigin = new Pnt(0, 0, 0);
            var axisDir = new Dir(1, 0, 0);
            // Angle 0 points along -Z and angle π/2 along +Y; both base directions are
            // perpendicular to the X axis.
            var axisXDir = new Dir(0, 0, -1);
            var axisYDir = new Dir(0, 1, 0);

            // Angle is source X divided by the radius. Example: radius 10 and X 15.708 give 1.5708
            // rad, a ray along +Y.
            double invRefRadius = 1.0 / refRadius;

            MeshRadialProjector meshProjector = null;
            if (targetIsMesh)
            {
                // A mesh target that the radial projector cannot handle yields null; there is no
                // fallback to the BRep intersector.
                meshProjector = new MeshRadialProjector(target, null, 128);
                if (!meshProjector.IsValid) return null;
            }

            // Output shared by all parallel workers; a ConcurrentBag keeps no source edge order.
            var resultBag = new ConcurrentBag<TopoDS_Shape>();

            var sourceEdges = new List<TopoDS_Edge>();
            // Edges are collected first so Parallel.ForEach works over a materialised list.
            foreach (TopoDS_Edge edge in source.Edges(parallel: true))
            {
                sourceEdges.Add(edge);
            }

            // One core is left free, with at least one worker.
            var parallelOpts = new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1)
            };

            if (sourceEdges.Count > 0)
            {
                if (targetIsMesh)
                {
                    Parallel.ForEach(sourceEdges, parallelOpts, (edge) =>
                    {
                        ProcessEdgeWrappingMesh(edge, meshProjector, axisXDir, axisYDir, invRefRadius, preferInner, resultBag);
                    });
                }
                else
                {
                    Parallel.ForEach(sourceEdges, parallelOpts, (edge) =>
                    {
                        // Each edge builds and loads a fresh intersector on the full target, so no
                        // intersector is used by two workers; the load cost is paid once per edge.
                        var threadIntersector = new IntCurvesFace_ShapeIntersector();
                        threadIntersector.Load(target, 1e-2);

                        ProcessEdgeWrappingGeneral(edge, threadIntersector, axisOrigin, axisDir, axisXDir, axisYDir,
                            invRefRadius, preferInner, targetIsSphere, sphCenter, resultBag);
                    });
                }
            }
            else
            {
                // 大尺寸顶点云自适应降采样，防止 OOM（承载上限 35 万顶点）
                var pointCloud = CollectPointCloudForWrap(source, 350000);
                // A source with no edges is wrapped as a flattened vertex cloud, each hit becoming
                // a lone vertex and each miss being dropped.
                if (pointCloud.Count > 0)
                {
                    if (targetIsMesh)
                    {
                        Parallel.ForEach(pointCloud, parallelOpts, (pt) =>
                        {
                            var wrappedPtOrNull = MapPointToMeshSurface(pt, meshProjector, axisXDir, axisYDir, invRefRadius, preferInner);
                            if (wrappedPtOrNull.HasValue)
                            {
                                resultBag.Add(new BRepBuilderAPI_MakeVertex(wrappedPtOrNull.Value).Vertex());
                            }
                        });
                    }
                    else
                    {
                        Parallel.ForEach(pointCloud, parallelOpts, (pt) =>
                        {
                            // Here a fresh intersector is loaded for every single point.
                            var threadIntersector = new IntCurvesFace_ShapeIntersector();
                            threadIntersector.Load(target, 1e-2);
                            var wrappedPtOrNull = MapPointToSurface(pt, threadIntersector, axisOrigin, axisDir,
                                axisXDir, axisYDir, invRefRadius, preferInner, targetIsSphere, sphCenter);
                            if (wrappedPtOrNull.HasValue)
                            {
                                resultBag.Add(new BRepBuilderAPI_MakeVertex(wrappedPtOrNull.Value).Vertex());
                            }
                        });
                    }
                }
            }

            // Null when no edge run and no point produced output.
            if (resultBag.IsEmpty) return null;

            // 装配输出
            var builder = new BRep_Builder();
            var compound = new TopoDS_Compound();
            builder.MakeCompound(compound);

            foreach (var item in resultBag)
            {
                builder.Add(compound, item);
            }

            return compound;
        }

        /// <summary>
        /// 将单个 2D 点按角度换算为径向射线，投射到网格表面（先正向，后反向）
        /// </summary>
        private static Pnt? MapPointToMeshSurface(Pnt pt2d, MeshRadialProjector projector, Dir axisXDir, Dir axisYDir, double invRefRadius, bool preferInner)
        {
            // Same angle convention as MapPointToSurface, but Y goes straight to the projector as
            // the position along the axis; only the Y and Z parts of the direction are formed
            // because both base directions lie in the YZ plane. If the computed direction misses,
            // the opposite direction is tried once.
            double angle = pt2d.X * invRefRadius;
            double axisOffset = pt2d.Y;

            double cosA = Math.Cos(angle);
            double sinA = Math.Sin(angle);

            double dy = axisXDir.Y * cosA + axisYDir.Y * sinA;
            double dz = axisXDir.Z * cosA + axisYDir.Z * sinA;

            if (projector.CastRadialRay(axisOffset, dy, dz, out var hit1, out _, preferInner))
            {
                return hit1;
            }
            if (projector.CastRadialRay(axisOffset, -dy, -dz, out var hit2, out _, preferInner))
            {
                return hit2;
            }
            return null;
        }

        /// <summary>
        /// Wraps one edge through the mesh projector, building runs by the same rules as
        /// ProcessEdgeWrappingGeneral.
        /// </summary>
        private static void ProcessEdgeWrappingMesh(
            TopoDS_Edge edge, MeshRadialProjector projector, Dir axisXDir, Dir axisYDir, double invRefRadius,
            bool preferInner, ConcurrentBag<TopoDS_Shape> resultBag)
        {
            // Edges that sample to fewer than two points, degenerate or failed, produce nothing.
            var points = DiscretizeAdaptive(edge);
            if (points.Count < 2) return;

            var segmentPts = new List<Pnt>(points.Count);
            Pnt? lastRaw2dPt = null;
            Pnt? lastMapped3dPt = null;

            foreach (var pt in points)
            {
                if (lastRaw2dPt.HasValue)
                {
                    double dx = lastRaw2dPt.Value.X - pt.X;
                    double dy = lastRaw2dPt.Value.Y - pt.Y;
                    // A raw 2D jump of more than 2 units ends the run and resets the duplicate
                    // check, so no edge bridges the jump.
                    if (dx * dx + dy * dy > XYGapToleranceSq)
                    {
                        FlushSegment(segmentPts, resultBag);
                        lastMapped3dPt = null;
                    }
                }

                var mappedPtOrNull = MapPointToMeshSurface(pt, projector, axisXDir, axisYDir,
                    invRefRadius, preferInner);

                // A miss drops the sample but does not end the run, so hits on either side are
                // joined directly; lastRaw2dPt still advances, so the next gap test measures from
                // the missed sample.
                if (!mappedPtOrNull.HasValue)
                {
                    lastRaw2dPt = pt;
                    continue;
                }

                if (lastMapped3dPt.HasValue)
                {
                    double dx3 = lastMapped3dPt.Value.X - mappedPtOrNull.Value.X;
                    double dy3 = lastMapped3dPt.Value.Y - mappedPtOrNull.Value.Y;
                    double dz3 = lastMapped3dPt.Value.Z - mappedPtOrNull.Value.Z;
                    // Hits within 1e-6 of the previous accepted hit are skipped; 1e-12 is that
                    // distance squared.
                    if (dx3 * dx3 + dy3 * dy3 + dz3 * dz3 < 1e-12)
                    {
                        lastRaw2dPt = pt;
                        continue;
                    }
                }

                segmentPts.Add(mappedPtOrNull.Value);
                lastRaw2dPt = pt;
                lastMapped3dPt = mappedPtOrNull;
            }

            // The trailing run is flushed; a run of a single point is discarded there.
            FlushSegment(segmentPts, resultBag);
        }

        /// <summary>
        /// 射线投影映射包裹点
        /// </summary>
        private static Pnt? MapPointToSurface(Pnt pt2d, IntCurvesFace_ShapeIntersector intersector,
            Pnt axisOrigin, Dir axisDir, Dir axisXDir, Dir axisYDir, double invRefRadius,
            bool preferInner, bool isSphere = false, Pnt sphereCenter = default)
        {
            // On a sphere, X gives the angle around the axis and Y divided by the radius gives the
            // tilt toward the X axis, with rays from the sphere centre; otherwise rays start on
            // the X axis at x equal to source Y. Example: radius 10 and Y 5 tilt the ray by 0.5
            // rad.
            double angleRad = pt2d.X * invRefRadius;

            Vec rad;
            Pnt lineOrigin;

            if (isSphere)
            {
                double axisOffset = pt2d.Y * invRefRadius;
                double cosA = Math.Cos(angleRad);
                double sinA = Math.Sin(angleRad);
                double cosOff = Math.Cos(axisOffset);
                double sinOff = Math.Sin(axisOffset);

                var vx = axisXDir.ToVec(cosA * cosOff);
                vx = vx.Added(axisYDir.ToVec(sinA * cosOff));
                rad = vx.Added(axisDir.ToVec(sinOff));
                lineOrigin = sphereCenter;
            }
            else
            {
                double zOffset = pt2d.Y;
                lineOrigin = axisOrigin.Translated(axisDir.ToVec(zOffset));
                double cosA = Math.Cos(angleRad);
                double sinA = Math.Sin(angleRad);
                var vx = axisXDir.ToVec(cosA);
                rad = vx.Added(axisYDir.ToVec(sinA));
            }

            var radLen = Math.Sqrt(rad.X * rad.X + rad.Y * rad.Y + rad.Z * rad.Z);
            // A zero-length vector cannot form a Dir, so that case returns null.
            if (radLen < 1e-12) return null;
            var radialDir = new Dir(rad);

            var ray = new gp_Lin(lineOrigin, radialDir);
            // Only hits from 1e-6 to 1e6 along the ray count, so surfaces behind the ray origin
            // are ignored.
            intersector.Perform(ray, 1e-6, 1e+6);

            if (!intersector.IsDone() || intersector.NbPnt() == 0) return null;

            // Among several hits the outer wrap takes the farthest one (largest W) and the inner
            // wrap the nearest; example: W values 8 and 12 give 12 outer and 8 inner.
            int bestIdx = 1;
            if (intersector.NbPnt() > 1)
            {
                double bestW = intersector.WParameter(1);
                for (int i = 2; i <= intersector.NbPnt(); i++)
                {
                    var w = intersector.WParameter(i);
                    if (preferInner ? w < bestW : w > bestW)
                    {
                        bestW = w;
                        bestIdx = i;
                    }
                }
            }

            return intersector.Pnt(bestIdx);
        }

        /// <summary>
        /// 处理单条线条边的逐点射线投影包裹
        /// </summary>
        private static void ProcessEdgeWrappingGeneral(
            TopoDS_Edge edge, IntCurvesFace_ShapeIntersector intersector,
            Pnt axisOrigin, Dir axisDir, Dir axisXDir, Dir axisYDir,
            double invRefRadius, bool preferInner, bool isSphere, Pnt sphereCenter,
            ConcurrentBag<TopoDS_Shape> resultBag)
        {
            // Uses the same run rules as ProcessEdgeWrappingMesh, with the BRep intersector that
            // belongs to this edge.
            var points = DiscretizeAdaptive(edge);
            if (points.Count < 2) return;

            var segmentPts = new List<Pnt>(points.Count);
            Pnt? lastRaw2dPt = null;
            Pnt? lastMapped3dPt = null;

            foreach (var pt in points)
            {
                // 1. 2D 间隔过大时断开线段
                if (lastRaw2dPt.HasValue)
                {
                    double dx = lastRaw2dPt.Value.X - pt.X;
                    double dy = lastRaw2dPt.Value.Y - pt.Y;
                    if (dx * dx + dy * dy > XYGapToleranceSq)
                    {
                        FlushSegment(segmentPts, resultBag);
                        lastMapped3dPt = null;
                    }
                }

                // 2. 射线投影计算 3D 点
                var mappedPtOrNull = MapPointToSurface(pt, intersector, axisOrigin, axisDir,
                    axisXDir, axisYDir, invRefRadius, preferInner, isSphere, sphereCenter);

                // 3. 未命中则跳过该点
                if (!mappedPtOrNull.HasValue)
                {
                    lastRaw2dPt = pt;
                    continue;
                }

                // 4. 跳过与上一点重合的点
                if (lastMapped3dPt.HasValue)
                {
                    double dx3 = lastMapped3dPt.Value.X - mappedPtOrNull.Value.X;
                    double dy3 = lastMapped3dPt.Value.Y - mappedPtOrNull.Value.Y;
                    double dz3 = lastMapped3dPt.Value.Z - mappedPtOrNull.Value.Z;
                    if (dx3 * dx3 + dy3 * dy3 + dz3 * dz3 < 1e-12)
                    {
                        lastRaw2dPt = pt;
                        continue;
                    }
                }

                segmentPts.Add(mappedPtOrNull.Value);
                lastRaw2dPt = pt;
                lastMapped3dPt = mappedPtOrNull;
            }

            FlushSegment(segmentPts, resultBag);
        }

        /// <summary>
        /// 将大尺寸图纸的顶点云降采样，防止包裹阶段内存溢出(OOM)
        /// <para>
        /// 策略：未超上限时直接收集；否则优先采用空间网格均匀重采样（O(N)），
        /// 网格采样仍超上限或图形退化为一维时按步进降采样，确保点数不超过 maxPoints。
        /// </para>
        /// </summary>
        private static List<Pnt> CollectPointCloudForWrap(TopoDS_Shape shape, int maxPoints)
        {
            maxPoints = Math.Max(1, maxPoints); // 强制 maxPoints 有效下限，防止除以零

            // 扫描 X/Y 包围盒与总数 N
            int totalCount = 0;
            // The first pass only counts vertices and measures the XY box; each later branch walks
            // the shape again, so vertices are read twice.
            double xmin = double.MaxValue, ymin = double.MaxValue;
            double xmax = double.MinValue, ymax = double.MinValue;

            var exp1 = new TopExp_Explorer(shape, TopAbs_ShapeEnum.TopAbs_VERTEX, TopAbs_ShapeEnum.TopAbs_SHAPE);
            while (exp1.More())
            {
                var pt = BRep_Tool.Pnt(exp1.Current().ToVertex());
                if (pt.X < xmin) xmin = pt.X;
                if (pt.X > xmax) xmax = pt.X;
                if (pt.Y < ymin) ymin = pt.Y;
                if (pt.Y > ymax) ymax = pt.Y;
                totalCount++;
                exp1.Next();
            }

            // No vertices gives an empty list, and WrapOnShape then returns null.
            if (totalCount == 0) return new List<Pnt>();

            // 未超上限：直接收集
            if (totalCount <= maxPoints)
            {
                // Under the cap every vertex is kept, with Z flattened to 0.
                var directList = new List<Pnt>(totalCount);
                var exp2 = new TopExp_Explorer(shape, TopAbs_ShapeEnum.TopAbs_VERTEX, TopAbs_ShapeEnum.TopAbs_SHAPE);
                while (exp2.More())
                {
                    var pt = BRep_Tool.Pnt(exp2.Current().ToVertex());
                    directList.Add(new Pnt(pt.X, pt.Y, 0.0));
                    exp2.Next();
                }
                return directList;
            }

            // 超出上限：按包围盒降采样
            double width = Math.Max(0.0, xmax - xmin);
            double height = Math.Max(0.0, ymax - ymin);

            // A box with no width or no height cannot be gridded, so plain stride sampling is
            // used. Example: 1,000,000 vertices and a cap of 350,000 give step 3 and 333,334
            // points.
            if (width < 1e-9 || height < 1e-9)
            {
                // 一维超长线条，只能采用步进降采样
                int stepLin = (int)Math.Ceiling((double)totalCount / maxPoints);
                stepLin = Math.Max(1, stepLin);

                var linearList = new List<Pnt>(Math.Min(maxPoints, totalCount));
                int currentIdx = 0;
                var exp3 = new TopExp_Explorer(shape, TopAbs_ShapeEnum.TopAbs_VERTEX, TopAbs_ShapeEnum.TopAbs_SHAPE);
                while (exp3.More())
                {
                    if (currentIdx % stepLin == 0)
                    {
                        var pt = BRep_Tool.Pnt(exp3.Current().ToVertex());
                        linearList.Add(new Pnt(pt.X, pt.Y, 0.0));
                        if (linearList.Count >= maxPoints)
                            break;
                    }
                    currentIdx++;
                    exp3.Next();
                }
                return linearList;
            }

            // 空间网格重采样 (O(N))
            int gridDim = maxPoints;
            double cellSize = Math.Sqrt((width * height) / gridDim);
            cellSize = Math.Max(0.02, Math.Min(0.25, cellSize));
            double invCellSize = 1.0 / cellSize;

            var visitedCells = new HashSet<long>(gridDim * 2);
            var spatialPoints = new List<Pnt>(gridDim);

            var exp4 = new TopExp_Explorer(shape, TopAbs_ShapeEnum.TopAbs_VERTEX, TopAbs_ShapeEnum.TopAbs_SHAPE);
            while (exp4.More())
            {
                var pt = BRep_Tool.Pnt(exp4.Current().ToVertex());

                int cellX = (int)Math.Floor((pt.X - xmin) * invCellSize);
                int cellY = (int)Math.Floor((pt.Y - ymin) * invCellSize);
                // cellX fills the high 32 bits and cellY, read as unsigned, the low 32 bits, so
                // distinct non-negative cell pairs get distinct keys.
                long cellKey = ((long)cellX << 32) ^ (uint)cellY;

                // The first vertex seen in a cell represents it; later vertices in the same cell
                // are dropped.
                if (visitedCells.Add(cellKey))
                {
                    spatialPoints.Add(new Pnt(pt.X, pt.Y, 0.0));
                }
                exp4.Next();
            }

            // 网格采样仍超上限时再按步进降采样
            if (spatialPoints.Count == 0) return spatialPoints;
            if (spatialPoints.Count <= gridDim) return spatialPoints;

            // If occupied cells still exceed the cap, a stride trims them; example: 500,000 cells
            // and a cap of 350,000 give step 2 and 250,000 points.
            int finalStep = (int)Math.Ceiling((double)spatialPoints.Count / gridDim);
            finalStep = Math.Max(1, finalStep);

            var finalList = new List<Pnt>(gridDim);
            for (int j = 0; j < spatialPoints.Count; j += finalStep)
            {
                finalList.Add(spatialPoints[j]);
                if (finalList.Count >= gridDim)
                    break;
            }

            return finalList;
        }

        /// <summary>
        /// 将Shape在局部坐标下沿Z轴向下投影到目标表面上
        /// </summary>
        public static TopoDS_Shape ProjectOnLocalShape(TopoDS_Shape targetLocal, TopoDS_Shape sourceLocal, Action reportOutside)
        {
            // An identity transform projects the source as given, in the target's own frame.
            return ProjectOnShape(targetLocal, sourceLocal, Trsf.Identity, reportOutside);
        }

        /// <summary>
        /// 将Shape沿Z轴向下投影到目标表面上
        /// </summary>
        public static TopoDS_Shape ProjectOnLocalShape(TopoDS_Shape targetLocal, TopoDS_Shape sourceLocal,
            Action reportOutside = null, bool compactOutput = false)
        {
            return ProjectOnShape(targetLocal, sourceLocal, Trsf.Identity, reportOutside, compactOutput);
        }

        /// <summary>
        /// 将Shape沿Z轴向下投影到目标表面上，并支持传入原始Body的变换
        /// </summary>
        public static TopoDS_Shape ProjectOnShape(TopoDS_Shape target, Body sourceBody)
        {
            // Projects the body's contour in world space, then moves the result back by the
            // inverse body transform, so the returned shape lies in the body's local frame. A
            // missing BRep gives a null source and so a null result.
            if (target is null || sourceBody is null) return null;

            var trsf = sourceBody.GetTransformation();

            // 从 Body 获取原始 Shape 并应用变换后投影
            var sourceShape = sourceBody.Shape?.GetBRep();

            // 进行投影操作（默认无越界回调）
            using var sourceLocation = new TopLoc_Location(trsf);
            // The moved source, the world-space projection and both locations are disposed when
            // the method returns.
            using var movedSource = sourceShape?.Moved(sourceLocation);
            using var projected = ProjectOnShape(target, movedSource, Trsf.Identity, null);
            using var inverse = new TopLoc_Location(trsf.Inverted());
            return projected?.Moved(inverse);
        }

        /// <summary>
        /// 将Shape沿Z轴向下投影到目标表面上，并支持传入原始变换和越界回调（保留向后兼容）
        /// </summary>
        public static TopoDS_Shape ProjectOnShape(TopoDS_Shape target, TopoDS_Shape source, Trsf? sourceTransform, Action reportOutside)
        {
            return ProjectOnShape(target, source, sourceTransform, reportOutside, false);
        }

        /// <summary>
        /// 将Shape沿Z轴向下投影到目标表面上，并支持传入原始变换和越界回调。
        /// compactOutput：每段输出为一条折线边，投影失败时抛出异常；否则按多条 Edge 输出。
        /// </summary>
        public static TopoDS_Shape ProjectOnShape(TopoDS_Shape target, TopoDS_Shape source,
            Trsf? sourceTransform = null, Action reportOutside = null, bool compactOutput = false)
        {
            // Public projection path: no coverage tracking, the solid display lift, and by default
            // failures turn into null.
            return ProjectOnShapeCore(target, source, sourceTransform, reportOutside, compactOutput, null);
        }

        /// <summary>
        /// True only when nothing beyond a plain projection is configured: no archived projection,
        /// face layout or layout frame, and either no mapping or one in Projection mode.
        /// </summary>
        internal static bool UsesOrdinaryRecoveredProjection(CustomBackingModel binding)
        {
            return binding.ArchivedProjection is null && binding.FaceLayout is null &&
                   binding.LayoutFrame is null && (binding.Mapping is null ||
                   binding.Mapping.Mode == SurfaceMappingMode.Projection);
        }

        /// <summary>
        /// Moves both shapes to world, projects exactly in compact form without the display lift,
        /// and demands that every sample landed: one outside sample or an empty result throws. The
        /// result is returned in the source's local frame.
        /// </summary>
        internal static TopoDS_Shape ProjectRecoveredPlanarTracks(
            TopoDS_Shape source,
            Trsf sourceToWorld,
            TopoDS_Shape target,
            Trsf targetToWorld,
            CancellationToken cancellation = default)
        {
            using var sourceLocation = new TopLoc_Location(sourceToWorld);
            using var targetLocation = new TopLoc_Location(targetToWorld);
            using var movedSource = source.Moved(sourceLocation);
            using var movedTarget = target.Moved(targetLocation);
            int outside = 0;
            using var projected = ProjectOnShapeCore(
                movedTarget, movedSource, Trsf.Identity,
                () => Interlocked.Exchange(ref outside, 1),
                compactOutput: true, coverage: null, exactSurfaceHeight: true,
                cancellation: cancellation);
            if (outside != 0 || projected is null || projected.IsNull() || projected.NbChildren() == 0)
                throw new SurfaceMappingException(SurfaceMappingText.T("Outside"));
            using var inverse = new TopLoc_Location(sourceToWorld.Inverted());
            return projected.Moved(inverse);
        }

        /// <summary>
        /// Shared engine of every Z projection: chooses mesh or exact BRep per target, projects the
        /// source edges (or, when there are none, its vertices) and assembles the outputs in source
        /// order into one compound. It disposes every intermediate shape it creates; on failure it
        /// returns null unless compactOutput is set or the failure is a SurfaceMappingException.
        /// </summary>
        private static TopoDS_Shape ProjectOnShapeCore(
            TopoDS_Shape target, TopoDS_Shape source,
            Trsf? sourceTransform, Action reportOutside, bool compactOutput,
            OrdinaryProjectionDisplayCoverage.Build.Capture coverage,
            bool exactSurfaceHeight = false,
            CancellationToken cancellation = default,
            Action reportHit = null)
        {
            if (target is null || source is null) return null;

            // sourceTransform moves samples into the target frame on the mesh path only; the exact
            // BRep path passes identity instead.
            Trsf forwardTrsf = sourceTransform ?? Trsf.Identity;

            // 预先构建反向变换，避免每次调用 Inverted()
            var inverseTrsf = forwardTrsf.Inverted();

            var stopwatch = new Stopwatch();
            stopwatch.Start();

            var sourceEdges = new List<TopoDS_Edge>();
            var sourceVertices = new List<TopoDS_Vertex>();
            TopoDS_Shape[] orderedVertices = null;
            var needsVertices = false;
            List<TopoDS_Shape>[] orderedEdges = null;

            TopoDS_Compound result = null;
            // transferred marks that result has left the method and must not be disposed in the
            // finally.
            var transferred = false;
            try
            {
                // 2. 判断目标是否按网格投影
                bool useMesh = IsMeshShape(target);

                // Exact surface height on request, otherwise the solid-only display lift.
                double ordinaryLift = exactSurfaceHeight ? 0.0 : OrdinaryProjectionDisplayLift(target);

                // 3. 准备并初始化World表面交互器 (Z射线测试)
                MeshZProjector meshProjector = null;
                double minX = 0, maxX = 0, minY = 0, maxY = 0;

                if (useMesh)
                {
                    // An unusable mesh projector quietly switches this call to exact BRep
                    // projection.
                    meshProjector = new MeshZProjector(target, null, 2.0);
                    if (!meshProjector.IsValid)
                    {
                        useMesh = false; // 回退到 BREP 投影
                    }
                    else
                    {
                        // Mesh bounds come from the projector itself, with no extra margin.
                        minX = meshProjector.GlobalMinX;
                        maxX = meshProjector.GlobalMaxX;
                        minY = meshProjector.GlobalMinY;
                        maxY = meshProjector.GlobalMaxY;
                    }
                }

                if (!useMesh)
                {
                    using var bbox = new Bnd_Box();
                    BRepBndLib.Add(target, bbox);

                    if (bbox.IsVoid()) return null;

                    double minZ = 0, maxZ = 0;
                    bbox.Get(ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ);
                    // BRep bounds are padded by 1 in X and Y so samples on the border still get a
                    // ray.
                    minX -= 1; maxX += 1; minY -= 1; maxY += 1;
                }

                // Only the BRep path opens a workspace and checks progress; the mesh path runs
                // without one.
                var surfaceCoat = useMesh ? null : SurfaceCoatWorkspace.Begin();
                try
                {
                if (!useMesh) SurfaceCoatWorkspace.CheckProgress();
                foreach (TopoDS_Edge edge in source.Edges(parallel: true))
                {
                    sourceEdges.Add(edge);
                }

                // Vertices are collected only when the source has no edges at all; a source with
                // edges ignores its loose vertices.
                if (sourceEdges.Count == 0)
                {
                    foreach (TopoDS_Vertex vertex in source.Vertices(parallel: true))
                    {
                        sourceVertices.Add(vertex);
                    }
                }

                needsVertices = sourceEdges.Count == 0 && sourceVertices.Count > 0;
                // Culled faces when the prefilter succeeds; null means the full target is loaded
                // instead.
                using var exactFaces = useMesh ? null : PrepareExactProjectionFaces(target, source);
                using var orderedProjector = useMesh ? null : new OrdinaryBrepRayProjector(coverage?.Hits);

                if (!useMesh)
                {
                    coverage?.UseExactProjection();
                    SurfaceCoatWorkspace.CheckProgress();
                    // Asks for 4 MiB of mapping headroom before the native caches are loaded.
                    SurfaceMeshMemoryBudget.EnsureMappingHeadroom(
                        4L * 1024L * 1024L);
                    SurfaceMemoryTrace.Step("projection.brep.load.begin", "nativeCaches=1");
                    if (exactFaces is null) orderedProjector!.Load(target);
                    else orderedProjector!.LoadPrepared(exactFaces);
                    SurfaceMemoryTrace.Step("projection.brep.load.ready", "nativeCaches=1");
                    SurfaceCoatWorkspace.CheckProgress();
                }
                // Vertex path: each output slot matches its source vertex index, so order holds
                // even in the parallel branch.
                if (needsVertices)
                {
                    orderedVertices = new TopoDS_Shape[sourceVertices.Count];
                    if (useMesh)
                    {
                        // In this branch useMesh is true, so ProcessVertexMesh is the call made;
                        // the per-thread intersector stays null and the one mesh projector is used
                        // by every iteration.
                        Parallel.For<OrdinaryBrepRayProjector>(
                            0,
                            sourceVertices.Count,
                            new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount },
                            () => null,
                            (index, loopState, intersector) =>
                            {
                                var vertex = sourceVertices[index];
                                orderedVertices[index] = useMesh ?
                                    ProcessVertexMesh(vertex, meshProjector, minX, maxX, minY, maxY, forwardTrsf, inverseTrsf, reportOutside, reportHit) :
                                    ProcessVertexOptimized(vertex, intersector, minX, maxX, minY, maxY, Trsf.Identity, Trsf.Identity, reportOutside, ordinaryLift, reportHit);
                                return intersector;
                            },
                            (intersector) => { }); // no cleanup needed
                    }
                    else
                    {
                        // Exact vertices run one after another on the single loaded projector,
                        // checking progress every 256 vertices.
                        for (int index = 0; index < sourceVertices.Count; index++)
                        {
                            if ((index & 255) == 0) SurfaceCoatWorkspace.CheckProgress();
                            orderedVertices[index] = ProcessVertexOptimized(
                                sourceVertices[index], orderedProjector, minX, maxX, minY, maxY,
                                Trsf.Identity, Trsf.Identity, reportOutside, ordinaryLift,
                                reportHit);
                        }
                    }
                }
                else
                {
                    // One output list per source edge, filled by index, so the compound keeps
                    // source edge order.
                    orderedEdges = new List<TopoDS_Shape>[sourceEdges.Count];

                    if (useMesh)
                    {
                        // Mesh edges run in parallel, each iteration writing only its own slot.
                        Parallel.For(
                            0, sourceEdges.Count,
                            new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount },
                            index =>
                            {
                                var bag = new List<TopoDS_Shape>();
                                orderedEdges[index] = bag;
                                ProcessEdgeMesh(sourceEdges[index], meshProjector, bag,
                                    minX, maxX, minY, maxY, forwardTrsf, inverseTrsf,
                                    reportOutside, compactOutput,
                                    reportHit: reportHit);
                            });
                    }
                    else
                    {
                        // 精确面交按顺序分批投影
                        ProcessExactEdges(sourceEdges, orderedEdges,
                            orderedProjector, minX, maxX, minY, maxY, reportOutside, ordinaryLift,
                            compactOutput, cancellation, reportHit);
                    }
                }
                if (!useMesh) SurfaceCoatWorkspace.CheckProgress();
                // On the edge path an all-empty result means nothing was produced and returns
                // null; a source with neither edges nor vertices also ends here, with an empty
                // array.
                if (orderedVertices is null)
                {
                    bool hasContent = false;
                    foreach (var eBag in orderedEdges)
                    {
                        if (eBag.Count > 0)
                        {
                            hasContent = true;
                            break;
                        }
                    }
                    if (!hasContent) return null;
                }

                // 5. 装配结果容器
                using var builder = new BRep_Builder();
                result = new TopoDS_Compound();
                builder.MakeCompound(result);

                if (orderedVertices is not null)
                {
                    foreach (var v in orderedVertices)
                    {
                        builder.Add(result, v);
                    }
                }
                else if (orderedEdges is not null)
                {
                    foreach (var eBag in orderedEdges)
                    {
                        foreach (var item in eBag)
                        {
                            builder.Add(result, item);
                        }
                    }
                }

                stopwatch.Stop();
                transferred = true;
                return result;
                }
                finally { surfaceCoat?.Dispose(); }
            }
            catch (SurfaceMappingException) { throw; }
            catch (Exception)
            {
                // SurfaceMappingException passes through in every mode; other errors are rethrown
                // only for compact output and otherwise become null.
                if (compactOutput) throw;
                return null;
            }
            finally
            {
                // Every per-edge shape, vertex shape and collected source sub-shape is disposed on
                // every exit, on success after it has been added to the compound.
                if (!transferred) result?.Dispose();
                if (orderedEdges is not null)
                {
                    foreach (var bag in orderedEdges)
                    {
                        if (bag is not null)
                        {
                            foreach (var item in bag)
                            {
                                item.Dispose();
                            }
                        }
                    }
                }
                if (orderedVertices is not null)
                {
                    foreach (var item in orderedVertices) item?.Dispose();
                }
                foreach (var edge in sourceEdges) edge.Dispose();
                foreach (var vertex in sourceVertices) vertex.Dispose();
            }
        }

        /// <summary>无面或任一面没有解析曲面时视为网格。</summary>
        private static bool IsMeshShape(TopoDS_Shape shape)
        {
            // Returns at the first face without an underlying surface; a shape with no faces
            // counts as mesh too, so a face-less target takes the mesh path.
            bool hasFace = false;
            foreach (TopoDS_Face face in shape.Faces(parallel: true))
            {
                hasFace = true;
                using var surface = BRep_Tool.Surface(face);
                if (surface is null)
                    return true;
            }
            return !hasFace;
        }

        /// <summary>
        /// 处理单条线条边的逐点网格投影
        /// </summary>
        private static void ProcessEdgeMesh(TopoDS_Edge edge, MeshZProjector projector, System.Collections.Generic.ICollection<TopoDS_Shape> resultBag,
            double minX, double maxX, double minY, double maxY,
            Trsf transform, Trsf inverseTrsf, Action reportOutside, bool compactOutput,
            Action reportHit)
        {
            // Unlike the wrap processors, a sample outside the bounds, a miss, or a hit at height
            // 5000 or more is kept at its unprojected position and reported outside, so the run
            // stays continuous at source height.
            var points = DiscretizeAdaptive(edge);
            if (points.Count < 2) return;

            var segmentPts = new List<Pnt>(points.Count);

            foreach (var pt in points)
            {
                // Samples enter the target frame for the projector and return through inverseTrsf
                // before they are stored.
                var newPt = pt.Transformed(transform);

                if (newPt.X < minX || newPt.X > maxX || newPt.Y < minY || newPt.Y > maxY)
                {
                    reportOutside?.Invoke();
                    // Point is outside
                    var projPtFallback = newPt.Transformed(inverseTrsf);
                    AddToSegment(segmentPts, projPtFallback, resultBag, compactOutput);
                    continue;
                }

                if (projector.ProjectPoint(newPt.X, newPt.Y, out double worldZ))
                {
                    // 高度达到 5000 及以上视为未命中
                    if (worldZ < 5000.0)
                    {
                        reportHit?.Invoke();
                        // Hit: use the surface height as is
                        var resZ = worldZ + 0.0;
                        var projPt = new Pnt(newPt.X, newPt.Y, resZ);
                        var projPtTransformed = projPt.Transformed(inverseTrsf);
                        AddToSegment(segmentPts, projPtTransformed, resultBag, compactOutput);
                    }
                    else
                    {
                        // 命中高度为 5000.0 及以上，视为无命中
                        reportOutside?.Invoke();
                        var projPtFallback = newPt.Transformed(inverseTrsf);
                        AddToSegment(segmentPts, projPtFallback, resultBag, compactOutput);
                    }
                }
                else
                {
                    // Missed target ⇒ report outside and keep the original point
                    reportOutside?.Invoke();
                    var projPtFallback = newPt.Transformed(inverseTrsf);
                    AddToSegment(segmentPts, projPtFallback, resultBag, compactOutput);
                }
            }

            FlushSegment(segmentPts, resultBag, compactOutput);
        }

        /// <summary>
        /// Projects edges sequentially on one exact projector, in batches, writing each edge's runs
        /// into its own slot of output.
        /// </summary>
        private static void ProcessExactEdges(
            IReadOnlyList<TopoDS_Edge> edges, List<TopoDS_Shape>[] output,
            OrdinaryBrepRayProjector projector, double minX, double maxX, double minY,
            double maxY, Action reportOutside, double lift, bool compact,
            System.Threading.CancellationToken cancellation, Action reportHit)
        {
            // Batches hold 128 samples: inputs keeps only in-bounds points, while pending keeps
            // every sample in order with its request slot (-1 when out of bounds), its edge and
            // whether it ends that edge.
            const int BatchSize = 128;
            var inputs = new Pnt[BatchSize];
            int requests = 0;
            var projected = new OrdinaryBrepRayProjector.Sample[BatchSize];
            var pending = new (Pnt Point, int RequestIndex, int EdgeIndex, bool EndsEdge)[BatchSize];
            var segment = new List<Pnt>();
            int count = 0;

            // Projects the queued requests, then replays pending in order so runs are built
            // exactly in sampling order. Hits take the surface point plus lift; out-of-bounds
            // samples and misses keep their original position and are reported outside.
            void Flush()
            {
                if (count == 0) return;
                cancellation.ThrowIfCancellationRequested();
                SurfaceCoatWorkspace.CheckProgress();
                // Only the first requests entries of inputs are filled for this batch.
                projector.ProjectBatch(inputs, requests, projected);
                for (int i = 0; i < count; i++)
                {
                    var item = pending[i];
                    var point = item.Point;
                    if (item.RequestIndex >= 0 && projected[item.RequestIndex].Face.HasValue)
                    {
                        reportHit?.Invoke();
                        var hit = projected[item.RequestIndex].Point;
                        point = new Pnt(hit.X, hit.Y, hit.Z + lift);
                    }
                    else
                    {
                        reportOutside?.Invoke();
                    }
                    var bag = output[item.EdgeIndex];
                    AddToSegment(segment, point.Transformed(Trsf.Identity), bag, compact);
                    // The last sample of an edge flushes its run into that edge's list, so one
                    // segment buffer serves all edges without mixing them.
                    if (item.EndsEdge) FlushSegment(segment, bag, compact);
                }
                count = requests = 0;
            }

            for (int e = 0; e < edges.Count; e++)
            {
                SurfaceCoatWorkspace.CheckProgress(retainNativeCaches: false);
                // The list is created before sampling so edges that produce no points still have
                // an empty, non-null slot.
                output[e] = [];
                var points = DiscretizeAdaptive(edges[e]);
                if (points.Count < 2) continue;
                for (int p = 0; p < points.Count; p++)
                {
                    var originalPoint = points[p];
                    var samplePoint = originalPoint.Transformed(Trsf.Identity);
                    int request = -1;
                    if (samplePoint.X >= minX && samplePoint.X <= maxX &&
                        samplePoint.Y >= minY && samplePoint.Y <= maxY)
                    {
                        request = requests;
                        inputs[requests++] = samplePoint;
                    }
                    // An edge's samples may straddle batches; the segment buffer carries the open
                    // run across Flush calls. Example: a 300-point edge flushes first after 128
                    // queued samples.
                    pending[count++] = (samplePoint, request, e, p + 1 == points.Count);
                    if (count == BatchSize) Flush();
                }
            }
            // Projects the final partial batch.
            Flush();
        }

        /// <summary>处理顶点投影</summary>
        private static TopoDS_Shape ProcessVertexMesh(TopoDS_Vertex vertex, MeshZProjector projector,
            double minX, double maxX, double minY, double maxY, Trsf transform, Trsf inverseTrsf, Action reportOutside,
            Action reportHit)
        {
            // Single-point form of ProcessEdgeMesh: every branch returns a new vertex, projected
            // on a hit below 5000 and otherwise at its unprojected position.
            var pt = BRep_Tool.Pnt(vertex);
            var newPt = pt.Transformed(transform);

            if (newPt.X < minX || newPt.X > maxX || newPt.Y < minY || newPt.Y > maxY)
            {
                reportOutside?.Invoke();
                return new BRepBuilderAPI_MakeVertex(newPt.Transformed(inverseTrsf)).Vertex();
            }

            if (projector.ProjectPoint(newPt.X, newPt.Y, out double worldZ))
            {
                if (worldZ < 5000.0)
                {
                    reportHit?.Invoke();
                    var resZ = worldZ + 0.0;
                    var projPt = new Pnt(newPt.X, newPt.Y, resZ);
                    return new BRepBuilderAPI_MakeVertex(projPt.Transformed(inverseTrsf)).Vertex();
                }
                else
                {
                    reportOutside?.Invoke();
                    return new BRepBuilderAPI_MakeVertex(newPt.Transformed(inverseTrsf)).Vertex();
                }
            }
            reportOutside?.Invoke();
            return new BRepBuilderAPI_MakeVertex(newPt.Transformed(inverseTrsf)).Vertex();
        }

        /// <summary>
        /// 处理顶点投影
        /// </summary>
        private static TopoDS_Shape ProcessVertexOptimized(
            TopoDS_Vertex vertex, OrdinaryBrepRayProjector intersector,
            double minX, double maxX,
            double minY, double maxY, Trsf transform, Trsf inverseTrsf, Action reportOutside,
            double zOffset, Action reportHit)
        {
            // Exact counterpart: a successful TryProject gives the hit raised by zOffset, while an
            // out-of-bounds sample or a miss stays at its original position and is reported
            // outside.
            var pt = BRep_Tool.Pnt(vertex);
            var newPt = pt.Transformed(transform);

            if (newPt.X < minX || newPt.X > maxX || newPt.Y < minY || newPt.Y > maxY)
            {
                reportOutside?.Invoke();
                using var vertexBuilder = new BRepBuilderAPI_MakeVertex(newPt.Transformed(inverseTrsf));
                return vertexBuilder.Vertex();
            }

            if (intersector.TryProject(newPt, out var hit))
            {
                reportHit?.Invoke();
                hit = new Pnt(hit.X, hit.Y, hit.Z + zOffset);
            }
            else
            {
                reportOutside?.Invoke();
                hit = newPt;
            }
            using var builder = new BRepBuilderAPI_MakeVertex(hit.Transformed(inverseTrsf));
            return builder.Vertex();
        }

        /// <summary>
        /// 将点集(Vertices)包裹到共形曲面上
        /// </summary>
        public static TopoDS_Shape ProjectPointsOnSurface(TopoDS_Shape sourcePoints, TopoDS_Shape targetSurfaceShape)
        {
            // 顶点先抬高 5000，再沿 -Z 方向投射到目标表面
            const double zOffset = 5000.0;

            // Loaded with tolerance 1e-7, stricter than the 1e-2 used for wrapping.
            var intersector = new IntCurvesFace_ShapeIntersector();
            intersector.Load(targetSurfaceShape, 1e-7);

            var dir = new Dir(0.0, 0.0, -1.0);
            var compound = new TopoDS_Compound();
            var builder = new BRep_Builder();
            builder.MakeCompound(compound);

            bool hasProjections = false;
            var exp = new TopExp_Explorer(sourcePoints, TopAbs_ShapeEnum.TopAbs_VERTEX, TopAbs_ShapeEnum.TopAbs_SHAPE);
            while (exp.More())
            {
                var origPt = BRep_Tool.Pnt(exp.Current().ToVertex());
                // Each vertex starts 5000 above itself and shoots down, so only surfaces below
                // that start height are reachable. Example: a vertex at z 2 over a surface at z 0
                // starts at 5002 and hits at W 5002.
                var line = new gp_Lin(new Pnt(origPt.X, origPt.Y, origPt.Z + zOffset), dir);

                intersector.Perform(line, 0.0, double.MaxValue);
                if (intersector.IsDone() && intersector.NbPnt() > 0)
                {
                    double minW = double.MaxValue;
                    var bestPt = new Pnt();
                    bool found = false;

                    for (int i = 1; i <= intersector.NbPnt(); i++)
                    {
                        double w = intersector.WParameter(i);
                        // Hits at W 1e-6 or less are ignored, and the smallest remaining W, the
                        // highest surface under the start, wins.
                        if (w > 1e-6 && w < minW)
                        {
                            minW = w;
                            bestPt = intersector.Pnt(i);
                            found = true;
                        }
                    }

                    // Vertices with no hit are dropped, not kept in place; null when none hit.
                    if (found)
                    {
                        var vb = new BRepBuilderAPI_MakeVertex(bestPt);
                        builder.Add(compound, vb.Vertex());
                        hasProjections = true;
                    }
                }
                exp.Next();
            }

            if (!hasProjections) return null;
            return compound;
        }

        /// <summary>
        /// 向线段追加点：与上一点重合则跳过；若 X,Y 跨度过大则先输出当前线段。
        /// </summary>
        private static void AddToSegment(List<Pnt> segment, Pnt newPt, System.Collections.Generic.ICollection<TopoDS_Shape> bag, bool compactOutput = false)
        {
            // Compares only with the last stored point: points within 1e-3 of it (1e-6 squared)
            // are skipped, and an XY jump beyond 2 flushes the current run first so the new point
            // starts a fresh one.
            if (segment.Count > 0)
            {
                var lastPnt = segment[segment.Count - 1];
                var dx = lastPnt.X - newPt.X;
                var dy = lastPnt.Y - newPt.Y;
                var dz = lastPnt.Z - newPt.Z;
                if (dx * dx + dy * dy + dz * dz < 1e-6)
                {
                    return;
                }
                // XY 间隔超过设定的阈值时先输出当前线段
                const double xyGapTolerance = 2.0;
                if (dx * dx + dy * dy > xyGapTolerance * xyGapTolerance)
                {
                    FlushSegment(segment, bag, compactOutput);
                }
            }
            segment.Add(newPt);
        }

        /// <summary>
        /// 将线段输出到结果集合并清空
        /// </summary>
        private static void FlushSegment(List<Pnt> pts, ConcurrentBag<TopoDS_Shape> bag)
        {
            // Bag form used by the parallel wrap code; it produces one edge per polygon side.
            FlushSegment(pts, bag.Add);
        }

        private static void FlushSegment(List<Pnt> pts, System.Collections.Generic.ICollection<TopoDS_Shape> shapes, bool compactOutput = false)
        {
            // Non-compact output splits the run into one edge per polygon side.
            if (!compactOutput)
            {
                FlushSegment(pts, shapes.Add);
                return;
            }
            // 紧凑输出：整段生成一条折线边
            if (pts.Count < 2) { pts.Clear(); return; }
            // Compact output turns the whole run into one polyline edge; if adding it fails, the
            // edge is disposed before rethrowing.
            var edge = ProjectionPolyline.Create(pts);
            try { shapes.Add(edge); }
            catch { edge.Dispose(); throw; }
            pts.Clear();
        }

        private static void FlushSegment(List<Pnt> pts, Action<TopoDS_Shape> append)
        {
            // Runs of fewer than two points are dropped; on every path the buffer is cleared for
            // the next run.
            if (pts.Count < 2)
            {
                pts.Clear();
                return;
            }

            try
            {
                using var polyMaker = new BRepBuilderAPI_MakePolygon();
                foreach (var p in pts)
                {
                    polyMaker.Add(p);
                }

                // Polygon failures are swallowed, so a bad run simply produces no edges.
                if (polyMaker.IsDone())
                {
                    using var wire = polyMaker.Wire();
                    foreach (TopoDS_Edge e in wire.Edges(parallel: true))
                    {
                        append(e);
                    }
                }
            }
            catch { }

            pts.Clear();
        }

        /// <summary>
        /// 边缘自适应离散化
        /// </summary>
        private static List<Pnt> DiscretizeAdaptive(TopoDS_Edge edge)
        {
            var list = new List<Pnt>();
            // Degenerated edges give an empty list, which callers skip.
            if (BRep_Tool.Degenerated(edge)) return list;

            try
            {
                using var adaptor = new BRepAdaptor_Curve(edge);
                double first = adaptor.FirstParameter();
                double last = adaptor.LastParameter();

                if (adaptor.GetCurveType() == GeomAbs_CurveType.GeomAbs_Line)
                {
                    // 直线：按约 0.5 的参数间距等分采样，首尾两点精确保留
                    double param = last - first;
                    // Example: a parameter span of 3.2 gives n 7 and 8 evenly spaced samples
                    // including both ends; n is capped at 20000 steps.
                    int n = (int)Math.Ceiling(Math.Abs(param) / 0.5);
                    n = Math.Max(1, Math.Min(n, 20000));

                    for (int i = 0; i <= n; i++)
                    {
                        double u = first + (last - first) * (i / (double)n);
                        list.Add(adaptor.Value(u));
                    }
                }
                else
                {
                    // 曲线：采用自适应细分法，在弯曲处密集采样，平坦处疏离采样
                    AdaptiveDiscretizeRecursive(adaptor, first, last, list);
                }
            }
            catch { }

            // Any failure returns the samples gathered so far, possibly fewer than two.
            return list;
        }

        /// <summary>
        /// Adds the start point only into an empty list; each subdivision then appends only its end
        /// point, so samples stay in parameter order without duplicates.
        /// </summary>
        private static void AdaptiveDiscretizeRecursive(
            BRepAdaptor_Curve curve,
            double u1, double u2,
            List<Pnt> points)
        {
            var p1 = curve.Value(u1);
            var p2 = curve.Value(u2);

            if (points.Count == 0)
            {
                points.Add(p1);
            }

            RecursiveSubdivide(curve, u1, u2, p1, p2, 0, points);
        }

        /// <summary>
        /// Splits a parameter interval in half until both the chord-length test and the
        /// midpoint-deviation test pass, appending each accepted interval's end point.
        /// </summary>
        private static void RecursiveSubdivide(
            BRepAdaptor_Curve curve,
            double u1, double u2,
            Pnt p1, Pnt p2,
            int depth,
            List<Pnt> points)
        {
            const int maxDepth = 20;

            // Depth 20 caps one call at 2^20 sub-intervals.
            if (depth >= maxDepth)
            {
                points.Add(p2);
                return;
            }

            if (Math.Abs(u2 - u1) < 1e-12)
            {
                points.Add(p2);
                return;
            }

            // 1. 步长检查（3D 平方步长，超出则强行细分）
            var dx = p2.X - p1.X;
            var dy = p2.Y - p1.Y;
            var dz = p2.Z - p1.Z;
            double step2 = dx * dx + dy * dy + dz * dz;
            // Compared with the squared chord, 0.25 means any chord longer than 0.5 is split.
            double maxStep = 0.25; // 近似衡量 0.5mm
            bool stepExceeded = step2 > maxStep;

            // 2. 曲率误差检查
            double uMid = (u1 + u2) / 2.0;
            Pnt pMidActual;
            try
            {
                pMidActual = curve.Value(uMid);
            }
            catch
            {
                // 发生数值异常时直接结束该段
                points.Add(p2);
                return;
            }

            // pMidExpect = 中点坐标
            var pMidExpect = new Pnt(
                (p1.X + p2.X) / 2.0,
                (p1.Y + p2.Y) / 2.0,
                (p1.Z + p2.Z) / 2.0);

            // Example: on a radius-10 arc a 0.5 chord deviates by about 0.0031 at its midpoint,
            // above 0.003, so it splits again into chords of about 0.25 that deviate by about
            // 0.0008.
            var erx = pMidActual.X - pMidExpect.X;
            var ery = pMidActual.Y - pMidExpect.Y;
            var erz = pMidActual.Z - pMidExpect.Z;
            double err2 = erx * erx + ery * ery + erz * erz;
            double thresh2 = CurvePrecision * CurvePrecision;
            bool curveErrorExceeded = err2 > thresh2;

            // Either test forces both halves, left before right, so appended end points keep
            // parameter order.
            if (stepExceeded || curveErrorExceeded)
            {
                RecursiveSubdivide(curve, u1, uMid, p1, pMidActual, depth + 1, points);
                RecursiveSubdivide(curve, uMid, u2, pMidActual, p2, depth + 1, points);
            }
            else
            {
                points.Add(p2);
            }
        }
    }
}
