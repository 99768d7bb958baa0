/*
 * Builds padded XY boxes with an upper Z bound from the control points of non-periodic Bezier or
 * B-spline faces, then uses them to rule out query points cheaply. Cache.TryBuildBatch runs
 * Prepare on each face, sizes it with TryPlan, and grows a BatchPlan with TryBatchPlan against
 * limits that the Cache keeps across all its calls. Once a memory snapshot passes HasHeadroom,
 * Build splits each admitted face into Bezier patches and sub-patches, and BoxBuilder turns each
 * one's poles into a Box. Reject then tests points against the boxes, and the Cache counters
 * record what was built, refused or inspected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Auxiliary
{
    internal sealed class OrdinaryBrepHullBounds
    {
        /// <summary>
        /// Only the XY extent and the highest Z are kept, because Reject compares a box only
        /// against a point's XY and a best depth from above.
        /// </summary>
        internal readonly record struct Box(double MinX, double MinY, double MaxX, double MaxY, double MaxZ);


        private readonly Box[] _boxes;
        private readonly int _count;
        /// <summary>
        /// Caps both the boxes per face and the edges Build will walk. Every TryPlan divisions tier
        /// reaches exactly this many boxes at its largest patch count.
        /// </summary>
        internal const int MaximumBoxesPerFace = 512;
        /// <summary>
        /// Total box storage one Cache may hold across all batches, compared against the
        /// CachedBytes it has already kept.
        /// </summary>
        internal const long MaximumCacheBytes = 4L * 1024 * 1024;
        internal const long MaximumTemporaryBytes = 8L * 1024 * 1024;
        /// <summary>
        /// Lifetime coefficient-visit budget for one Cache. Visits are charged when a batch is
        /// admitted, even if some of its faces later fail to build.
        /// </summary>
        internal const long MaximumCoefficientVisits = 2_097_152L;
        internal const int MaximumBatchFaces = 16;
        internal const long MaximumBatchCoefficientVisits = 131_072L;
        /// <summary>
        /// Fixed overhead that TryBatchPlan adds to a batch's temporary estimate for each face.
        /// </summary>
        private const long MetadataBytesPerFace = 4096;

        /// <summary>
        /// Holds the running budgets and counters shared by successive TryBuildBatch calls, so each
        /// batch is admitted only against what earlier batches have left.
        /// </summary>
        internal sealed class Cache
        {
            private readonly Func<SurfaceMeshMemoryBudget.Snapshot> _capture;
            private readonly Action _checkpoint;
            /// <summary>
            /// Total of admitted batches' CoefficientVisits. It only grows.
            /// </summary>
            private long _attemptedVisits;
            private long _inspectionTicks;
            internal long CachedBytes { get; private set; }
            internal long ReservedCoefficientVisits => _attemptedVisits;
            internal int MemoryInspections { get; private set; }
            internal double MemoryInspectionMilliseconds =>
                _inspectionTicks * 1000.0 / Stopwatch.Frequency;
            internal int BuiltFaces { get; private set; }
            internal int FallbackFaces { get; private set; }
            internal int NativeConstructionStarts { get; private set; }
            internal int AdmittedBatches { get; private set; }

            /// <summary>
            /// Both delegates can be replaced, which lets a caller supply its own snapshot source
            /// and checkpoint. Exceptions from either that are not out-of-memory or cancellation
            /// turn into fallbacks rather than errors.
            /// </summary>
            internal Cache(
                Func<SurfaceMeshMemoryBudget.Snapshot>? capture = null,
                Action? checkpoint = null)
            {
                _capture = capture ?? SurfaceMeshMemoryBudget.CaptureCurrent;
                _checkpoint = checkpoint
                    ?? (() => SurfaceCoatWorkspace.CheckProgress(true));
            }

            internal static bool HasHeadroom(
                Plan plan, SurfaceMeshMemoryBudget.Snapshot snapshot) =>
                HasHeadroom(plan.CacheBytes, plan.TemporaryBytes, snapshot);

            internal static bool HasHeadroom(
                BatchPlan plan, SurfaceMeshMemoryBudget.Snapshot snapshot) =>
                HasHeadroom(plan.CacheBytes, plan.TemporaryBytes, snapshot);

            /// <summary>
            /// Memory is checked only in a 32-bit process; otherwise the plan is always admitted.
            /// Any negative snapshot field refuses the plan. The batch's cache plus temporary bytes
            /// must fit with 128 MiB of commit to spare and 256 MiB of address space. The largest
            /// free region must hold the larger of 64 MiB or the temporary bytes plus 16 MiB. For
            /// example, 10 KiB cache and 1 MiB temporary need 64 MiB contiguous, because 17 MiB is
            /// less.
            /// </summary>
            private static bool HasHeadroom(
                long cache, long temporary, SurfaceMeshMemoryBudget.Snapshot snapshot)
            {
                if (!snapshot.Is32BitProcess) return true;
                long transient = cache + temporary;
                bool arithmetic =
                    snapshot.PrivateBytes >= 0 && snapshot.FreeAddressBytes >= 0 &&
                    snapshot.LargestFreeRegionBytes >= 0 &&
                    snapshot.AvailableCommitBytes >= 0;
                return arithmetic &&
                    snapshot.AvailableCommitBytes >= transient + 128L * 1024 * 1024 &&
                    snapshot.FreeAddressBytes >= transient +
                        2 * 128L * 1024 * 1024 &&
                    snapshot.LargestFreeRegionBytes >= Math.Max(
                        64L * 1024 * 1024, temporary + 16L * 1024 * 1024);
            }

            /// <summary>
            /// Returns null for any face that cannot be handled. That covers void or open bounds, a
            /// type other than Bezier or B-spline, periodicity, and non-finite or inverted
            /// parameter ranges. It also covers a face range that goes past the surface's own
            /// bounds, or a failed TryPlan.
            /// </summary>
            private static Preparation? Prepare(IntCurvesFace_Intersector query)
            {
                using var bounds = query.Bounding();
                if (bounds.IsVoid() || bounds.IsOpen()) return null;
                var result = new Preparation();
                try
                {
                    result.Face = query.Face();
                    using var surfaceAdaptor = new BRepAdaptor_Surface(result.Face);
                    GeomAbs_SurfaceType type = surfaceAdaptor.GetSurfaceType();
                    result.Bezier = type == GeomAbs_SurfaceType.GeomAbs_BezierSurface;
                    if (!result.Bezier && type != GeomAbs_SurfaceType.GeomAbs_BSplineSurface) return null;
                    result.Location = new TopLoc_Location();
                    result.Geometry = BRep_Tool.Surface(result.Face, result.Location);
                    var bspline = result.Geometry as Geom_BSplineSurface;
                    var bezier = result.Geometry as Geom_BezierSurface;
                    // The adaptor's type and the handle's runtime class must agree, or later pole
                    // reads through the cast would have nothing to call.
                    if (result.Bezier ? bezier is null : bspline is null) return null;
                    if (result.Geometry.IsUPeriodic() || result.Geometry.IsVPeriodic()) return null;
                    double minU = 0, maxU = 0, minV = 0, maxV = 0;
                    result.Geometry.Bounds(ref minU, ref maxU, ref minV, ref maxV);
                    double firstU = surfaceAdaptor.FirstUParameter(), lastU = surfaceAdaptor.LastUParameter();
                    double firstV = surfaceAdaptor.FirstVParameter(), lastV = surfaceAdaptor.LastVParameter();
                    if (!double.IsFinite(firstU) || !double.IsFinite(lastU) ||
                        !double.IsFinite(firstV) || !double.IsFinite(lastV) ||
                        firstU > lastU || firstV > lastV ||
                        minU > maxU || minV > maxV ||
                        !double.IsFinite(minU) || !double.IsFinite(maxU) ||
                        !double.IsFinite(minV) || !double.IsFinite(maxV) ||
                        firstU < minU || lastU > maxU || firstV < minV || lastV > maxV) return null;
                    result.UPoles = result.Bezier ? bezier!.NbUPoles() : bspline!.NbUPoles();
                    result.VPoles = result.Bezier ? bezier!.NbVPoles() : bspline!.NbVPoles();
                    result.UDegree = result.Bezier ? bezier!.UDegree() : bspline!.UDegree();
                    result.VDegree = result.Bezier ? bezier!.VDegree() : bspline!.VDegree();
                    // A Bezier surface is planned as one patch by giving it two knots per
                    // direction.
                    int uKnots = result.Bezier ? 2 : bspline!.NbUKnots();
                    int vKnots = result.Bezier ? 2 : bspline!.NbVKnots();
                    if (!TryPlan(result.UPoles, result.VPoles, result.UDegree, result.VDegree,
                        uKnots, vKnots, result.Bezier, out result.Plan)) return null;
                    // Moves ownership to the caller. Nulling result keeps the finally block from
                    // disposing the accepted handles, while every early return above still
                    // releases them.
                    var accepted = result; result = null!; return accepted;
                }
                finally
                {
                    result?.Dispose();
                }
            }


            internal OrdinaryBrepHullBounds? TryBuild(IntCurvesFace_Intersector query)
            {
                // Single-face form of the batch call; its one result is null whenever the face
                // falls back.
                return TryBuildBatch([query])[0];
            }

            /// <summary>
            /// Returns an array aligned with queries, in which null means that face fell back. A
            /// face is added to the batch tentatively and dropped again if the grown batch breaks a
            /// per-batch limit or the Cache's remaining cache or visit budget. Later, smaller faces
            /// can still fit. The remaining-budget tests subtract from the maximums instead of
            /// adding to the running totals, so they cannot overflow.
            /// </summary>
            internal OrdinaryBrepHullBounds?[] TryBuildBatch(
                IReadOnlyList<IntCurvesFace_Intersector> queries)
            {
                // More than MaximumBatchFaces is a caller error rather than a fallback, since
                // TryBatchPlan could never accept it.
                if (queries.Count > MaximumBatchFaces) throw new ArgumentOutOfRangeException(nameof(queries));
                OrdinaryBrepHullBounds?[] results = new OrdinaryBrepHullBounds?[queries.Count];
                var ready = new Preparation?[queries.Count];
                var plans = new List<Plan>(queries.Count);
                BatchPlan batch = default;
                try
                {
                    for (int i = 0; i < queries.Count; i++)
                    {
                        Preparation? preparation = null;
                        try
                        {
                            _checkpoint();
                            preparation = Prepare(queries[i]);
                            if (preparation is null)
                            {
                                FallbackFaces++;
                                continue;
                            }
                            plans.Add(preparation.Plan);
                            if (!TryBatchPlan(plans, out BatchPlan candidate) ||
                                candidate.CacheBytes > MaximumCacheBytes - CachedBytes ||
                                candidate.CoefficientVisits > MaximumCoefficientVisits - _attemptedVisits)
                            {
                                plans.RemoveAt(plans.Count - 1);
                                FallbackFaces++;
                                continue;
                            }
                            ready[i] = preparation;
                            // The preparation now belongs to ready, so the finally block below
                            // must not dispose it. The outer finally releases it after building.
                            preparation = null;
                            batch = candidate;
                        }
                        catch (Exception caught)
                            when (caught is not OutOfMemoryException and not OperationCanceledException)
                        {
                            FallbackFaces++;
                        }
                        finally
                        {
                            preparation?.Dispose();
                        }
                    }
                    // With no admitted face, no memory snapshot is taken and every result stays
                    // null.
                    if (plans.Count == 0) return results;
                    long started = Stopwatch.GetTimestamp();
                    SurfaceMeshMemoryBudget.Snapshot memory;
                    try
                    {
                        MemoryInspections++;
                        memory = _capture();
                    }
                    catch (Exception caught)
                        when (caught is not OutOfMemoryException and not OperationCanceledException)
                    {
                        // If the snapshot cannot be taken, every planned face falls back together
                        // and nothing is charged to the visit budget.
                        FallbackFaces += plans.Count;
                        return results;
                    }
                    finally
                    {
                        _inspectionTicks += Stopwatch.GetTimestamp() - started;
                    }
                    if (!HasHeadroom(batch, memory))
                    {
                        FallbackFaces += plans.Count;
                        return results;
                    }
                    // Charged before building, so a face that later fails still counts against
                    // MaximumCoefficientVisits.
                    _attemptedVisits += batch.CoefficientVisits;
                    AdmittedBatches++;
                    long builtCache = 0;
                    int built = 0;
                    for (int i = 0; i < ready.Length; i++)
                    {
                        Preparation? preparation = ready[i];
                        if (preparation is null) continue;
                        try
                        {
                            _checkpoint();
                            results[i] = Build(preparation);
                            if (results[i] is null) FallbackFaces++;
                            else
                            {
                                built++;
                                // Only faces that actually built are added to CachedBytes, using
                                // their planned storage rather than the boxes really written.
                                builtCache += preparation.Plan.CacheBytes;
                            }
                        }
                        catch (Exception caught)
                            when (caught is not OutOfMemoryException and not OperationCanceledException)
                        {
                            FallbackFaces++;
                        }
                    }
                    CachedBytes += builtCache;
                    BuiltFaces += built;
                    return results;
                }
                finally
                {
                    foreach (Preparation? item in ready)
                        item?.Dispose();
                }
            }

            /// <summary>
            /// First takes the largest tolerance of the face and its edges. It then checks every
            /// pole and weight, and splits the surface into Bezier patches, each cut into Divisions
            /// by Divisions sub-patches. Each sub-patch's transformed poles give one padded box. A
            /// positive-weight rational patch lies inside the hull of its poles, so a box built
            /// from them bounds that piece of surface.
            /// </summary>
            private OrdinaryBrepHullBounds? Build(Preparation ready)
            {
                var face = ready.Face;
                var bspline = ready.Geometry as Geom_BSplineSurface;
                var bezier = ready.Geometry as Geom_BezierSurface;
                bool patchMode = ready.Bezier;
                int uPoles = ready.UPoles;
                int vPoles = ready.VPoles;
                int uDegree = ready.UDegree;
                int vDegree = ready.VDegree;
                Plan plan = ready.Plan;
                double tolerance = BRep_Tool.Tolerance(face);
                int boundaryEdges = 0;
                using (var explorer = new TopExp_Explorer(
                    face, TopAbs_ShapeEnum.TopAbs_EDGE, TopAbs_ShapeEnum.TopAbs_SHAPE))
                {
                    for (; explorer.More(); explorer.Next())
                    {
                        // Stops at more than MaximumBoxesPerFace edges, which also bounds the
                        // explorer walk on faces with many edges.
                        if (++boundaryEdges > MaximumBoxesPerFace) return null;
                        using var shape = explorer.Current();
                        using var edge = shape.ToEdge();
                        tolerance = Math.Max(tolerance, BRep_Tool.Tolerance(edge));
                    }
                }
                if (!double.IsFinite(tolerance) || tolerance < 0) return null;

                // Poles are in the face's local frame, so each sub-patch pole is moved by the face
                // location before it is boxed.
                Trsf transform = ready.Location.Transformation();
                for (int u = 1; u <= uPoles; u++)
                {
                    _checkpoint();
                    for (int v = 1; v <= vPoles; v++)
                    {
                        double weight = patchMode ? bezier!.Weight(u, v) : bspline!.Weight(u, v);
                        Pnt pole = patchMode ? bezier!.Pole(u, v) : bspline!.Pole(u, v);
                        if (!(weight > 0d) || !double.IsFinite(weight) ||
                            !double.IsFinite(pole.X) || !double.IsFinite(pole.Y) ||
                            !double.IsFinite(pole.Z)) return null;
                    }
                }

                _checkpoint();
                NativeConstructionStarts++;
                var boxes = new Box[plan.BoxCount];
                int written = 0;
                bool AddPatch(Geom_BezierSurface patch)
                {
                    // A patch with a different pole count than the degrees imply would mismatch
                    // the loops below and the plan's sizing, so it ends the build.
                    if (patch.NbUPoles() != uDegree + 1 || patch.NbVPoles() != vDegree + 1) return false;
                    for (int a = 0; a < plan.Divisions; a++)
                        for (int b = 0; b < plan.Divisions; b++)
                        {
                            _checkpoint();
                            using Geom_BezierSurface segment = (Geom_BezierSurface)patch.Copy();
                            segment.Segment(
                                (double)a / plan.Divisions, (double)(a + 1) / plan.Divisions,
                                (double)b / plan.Divisions, (double)(b + 1) / plan.Divisions);
                            var local = new BoxBuilder();
                            for (int iu = 1; iu <= uDegree + 1; iu++)
                                for (int iv = 1; iv <= vDegree + 1; iv++)
                                {
                                    Pnt pole = segment.Pole(iu, iv);
                                    if (!local.Add(pole.Transformed(transform), segment.Weight(iu, iv)))
                                        return false;
                                }
                            // The written check keeps a converter that yields more sub-patches
                            // than planned from writing past the array.
                            if (!local.Finish(tolerance, out Box box) || written >= boxes.Length)
                                return false;
                            boxes[written++] = box;
                        }
                    return true;
                }

                if (patchMode)
                {
                    if (!AddPatch(bezier!)) return null;
                }
                else
                {
                    using var converter = new GeomConvert_BSplineSurfaceToBezierSurface(bspline!);
                    int u = converter.NbUPatches(), v = converter.NbVPatches();
                    // The converter's patch counts are checked against the plan, because TryPlan
                    // sized the box array from the knot counts.
                    if (u > plan.UPatches || v > plan.VPatches) return null;
                    for (int patchU = 1; patchU <= u; patchU++)
                        for (int patchV = 1; patchV <= v; patchV++)
                        {
                            _checkpoint();
                            using Geom_BezierSurface patch = converter.Patch(patchU, patchV);
                            if (!AddPatch(patch)) return null;
                        }
                }
                // The array may be longer than written, so the count is stored with it and Reject
                // reads only that prefix.
                return written > 0 ? new OrdinaryBrepHullBounds(boxes, written) : null;
            }

            /// <summary>
            /// Owns the native handles of one prepared face until Build has used them, and disposes
            /// them together.
            /// </summary>
            private sealed class Preparation : IDisposable
            {
                internal TopoDS_Face? Face;
                internal TopLoc_Location? Location;
                internal Geom_Surface? Geometry;
                internal Plan Plan;
                internal bool Bezier;
                internal int UPoles, VPoles, UDegree, VDegree;

                public void Dispose()
                {
                    Geometry?.Dispose();
                    Location?.Dispose();
                    Face?.Dispose();
                }
            }
        }

        /// <summary>
        /// None means the point cannot be ruled out. Spatial means no box covers its XY. Depth
        /// means covering boxes exist but each lies clearly below the best depth.
        /// </summary>
        internal enum Rejection { None, Spatial, Depth }

        private OrdinaryBrepHullBounds(Box[] boxes, int count)
        {
            _boxes = boxes;
            _count = count;
        }

        /// <summary>
        /// Non-finite XY is never rejected. The first box that covers the point's XY keeps the
        /// point, unless a best hit exists and that box's MaxZ is more than 1.0 below bestZ. For
        /// example, with bestZ 10, a covering box with MaxZ 8.5 does not keep the point but one
        /// with MaxZ 9.5 does. Depth is returned only when every covering box was that far below.
        /// </summary>
        internal Rejection Reject(Pnt point, bool hasHit, double bestZ)
        {
            if (!double.IsFinite(point.X) || !double.IsFinite(point.Y))
                return Rejection.None;

            bool spatialHit = false;
            for (int index = 0; index < _count; index++)
            {
                Box box = _boxes[index];
                if (point.X < box.MinX || point.X > box.MaxX ||
                    point.Y < box.MinY || point.Y > box.MaxY) continue;
                spatialHit = true;
                if (!hasHit || !(box.MaxZ < bestZ - 1.0))
                    return Rejection.None;
            }
            return spatialHit ? Rejection.Depth : Rejection.Spatial;
        }

        /// <summary>
        /// Accumulates one sub-patch's poles. A single bad pole marks the whole builder invalid, so
        /// Finish refuses it even though later poles were fine.
        /// </summary>
        internal struct BoxBuilder
        {
            private bool _hasPoint;
            private bool _invalid;
            private double _minX, _minY, _maxX, _maxY, _maxZ, _scale;

            internal bool Add(Pnt point, double weight)
            {
                // Weights are only validated, not used in the extent, because the hull bound only
                // needs them positive.
                if (!(weight > 0.0) || !double.IsFinite(weight) ||
                    !double.IsFinite(point.X) || !double.IsFinite(point.Y) || !double.IsFinite(point.Z))
                {
                    _invalid = true;
                    return false;
                }
                if (!_hasPoint)
                {
                    _minX = _maxX = point.X;
                    _minY = _maxY = point.Y;
                    _maxZ = point.Z;
                    _hasPoint = true;
                }
                else
                {
                    _minX = Math.Min(_minX, point.X); _minY = Math.Min(_minY, point.Y);
                    _maxX = Math.Max(_maxX, point.X); _maxY = Math.Max(_maxY, point.Y);
                    _maxZ = Math.Max(_maxZ, point.Z);
                }
                // Tracks the largest absolute coordinate, which Finish uses to scale its padding.
                _scale = Math.Max(_scale, Math.Max(Math.Abs(point.X), Math.Max(Math.Abs(point.Y), Math.Abs(point.Z))));
                return true;
            }

            internal bool Finish(double shapeTolerance, out Box box)
            {
                box = default;
                if (_invalid || !_hasPoint || !double.IsFinite(shapeTolerance) || shapeTolerance < 0)
                    return false;
                // Padding is at least 1.0, grows with coordinate size, and adds the shape
                // tolerance. For a scale of 1,000 it is 1.0 plus tolerance, and for 2e11 it is 20
                // plus tolerance. Only the upper Z is padded.
                double padding = Math.Max(1.0, _scale * 1e-10) + shapeTolerance;
                double minX = _minX - padding, minY = _minY - padding;
                double maxX = _maxX + padding, maxY = _maxY + padding, maxZ = _maxZ + padding;
                if (!double.IsFinite(minX) || !double.IsFinite(minY) ||
                    !double.IsFinite(maxX) || !double.IsFinite(maxY) || !double.IsFinite(maxZ))
                    return false;
                box = new Box(minX, minY, maxX, maxY, maxZ);
                return true;
            }
        }

        internal readonly record struct Plan(
            int UPatches, int VPatches, int Divisions, int BoxCount,
            long CoefficientVisits, long CacheBytes, long TemporaryBytes);

        internal readonly record struct BatchPlan(
            int Faces, long CoefficientVisits, long CacheBytes, long TemporaryBytes);

        /// <summary>
        /// Sizes one face from its degrees, pole count and distinct knot counts; degrees must be 1
        /// to 25. For example, bicubic with 7 by 7 poles and 5 knots each way gives 49 poles and 16
        /// patches, so 4 divisions and 256 boxes. That is 16 visits per box, 4,145 visits, 10,304
        /// cache bytes and 142,720 temporary bytes. Any overflow or limit exceeded returns false.
        /// </summary>
        internal static bool TryPlan(
            int uPoles, int vPoles, int uDegree, int vDegree,
            int uKnots, int vKnots, bool bezier, out Plan plan)
        {
            plan = default;
            if (uDegree is < 1 or > 25 || vDegree is < 1 or > 25 ||
                uPoles < uDegree + 1 || vPoles < vDegree + 1 ||
                (!bezier && (uKnots < 2 || vKnots < 2))) return false;
            try
            {
                long poleCount = checked((long)uPoles * vPoles);
                if (poleCount > 16_384) return false;
                int uPatches = bezier ? 1 : checked(uKnots - 1);
                int vPatches = bezier ? 1 : checked(vKnots - 1);
                long patchCount = checked((long)uPatches * vPatches);
                if (patchCount <= 0 || patchCount > MaximumBoxesPerFace) return false;
                // Fewer patches get finer subdivision. Each tier stays within MaximumBoxesPerFace:
                // 32 times 16, 128 times 4, or 512 times 1.
                long divisions = patchCount <= 32 ? 4L : patchCount <= 128 ? 2L : 1L;
                long boxCount = checked(patchCount * divisions * divisions);
                long boxVisits = checked((long)(uDegree + 1) * (vDegree + 1));
                long sourceVisits = checked(patchCount * boxVisits);
                long visits = checked(poleCount + boxCount * boxVisits);
                if (boxCount > MaximumBoxesPerFace || sourceVisits > 32_768 ||
                    visits > 65_536) return false;
                // Forty bytes per box matches five doubles, plus a fixed 64.
                long boxStorage = checked(boxCount * 40 + 64);
                long temporary = checked(
                    poleCount * 128 + sourceVisits * 256 +
                    boxVisits * 256 + ((long)uKnots + vKnots) * 128 + 64 * 1024);
                if (temporary > MaximumTemporaryBytes) return false;
                plan = new Plan(
                    uPatches, vPatches, (int)divisions, checked((int)boxCount),
                    visits, boxStorage, temporary);
                return true;
            }
            catch (OverflowException)
            {
                return false;
            }
        }

        /// <summary>
        /// Sums visits and cache over the faces. Temporary bytes take the largest single face
        /// rather than a sum, in line with Build running faces one after another, then add
        /// MetadataBytesPerFace for each face. A plan with any non-positive figure is refused.
        /// </summary>
        internal static bool TryBatchPlan(
            IReadOnlyList<Plan> plans, out BatchPlan batch)
        {
            batch = default;
            int count = plans.Count;
            if (count <= 0 || count > MaximumBatchFaces) return false;
            try
            {
                long visits = 0;
                long cache = 0;
                long temporary = 0;
                foreach (Plan plan in plans)
                {
                    if (plan.CoefficientVisits <= 0 || plan.CacheBytes <= 0 ||
                        plan.TemporaryBytes <= 0) return false;
                    visits = checked(visits + plan.CoefficientVisits);
                    cache = checked(cache + plan.CacheBytes);
                    temporary = Math.Max(temporary, plan.TemporaryBytes);
                }
                temporary = checked(temporary + plans.Count * MetadataBytesPerFace);
                if (visits > MaximumBatchCoefficientVisits ||
                    cache > MaximumCacheBytes || temporary > MaximumTemporaryBytes)
                    return false;
                batch = new BatchPlan(plans.Count, visits, cache, temporary);
                return true;
            }
            catch (OverflowException)
            {
                return false;
            }
        }
    }
}
