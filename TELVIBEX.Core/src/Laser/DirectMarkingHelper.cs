/*
 * Turns a shape's 2D display geometry into laser tracks without the BRep/OCC conversion, and
 * decides per shape whether that direct path applies. SupportsDirectMarking runs the recursive
 * feasibility walk: SupportsCore handles single shapes and SupportsCombinedFillContours handles
 * children whose contours feed an enclosing group's fill. BuildTracks wraps BuildTracksCore in
 * participation, auto-text and log-capture scopes, then stamps and attaches the result.
 * BuildTracksCore sends arrays, fill-less groups and codes to their own builders and builds
 * outlines and hatch lines for every other shape. Array builders convert the source, clone it per
 * copy, then place, dash and body-transform each copy. Serial-text state is applied per copy and
 * restored in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Laser
{
    /// <summary>
    /// Builds laser tracks directly from a shape's 2D display geometry, bypassing the BRep conversion path
    /// where the shape supports it.
    /// </summary>
    public static class DirectMarkingHelper
    {
        /// <summary>Direct marking switch. When false, every shape uses the legacy BRep conversion path.</summary>
        public static bool Enabled = true;

        /// <summary>Maximum recursion depth for the direct marking feasibility check.</summary>
        private const int MaxDepth = 16;

        /// <summary>
        /// A per-shape feasibility check for the direct marking fast path. Shapes whose marking geometry has no faithful
        /// vector master fall back to the BRep/OCC path. Group uses the group's own engraving for the child's hatch. Non-planar
        /// display surfaces and auto-generated image contours keep the BRep/OCC path.
        /// </summary>
        public static bool SupportsDirectMarking(Shape shape)
        {
            // Enabled is tested first, so clearing the public switch skips the whole walk. The
            // walk starts at depth 0, as a standalone shape rather than as part of an
            // array-flattened fill.
            return Enabled && SupportsCore(shape, false, 0);
        }

        /// <summary>
        /// flattenedByArray is true only when reached from SupportsCombinedFillContours, that is,
        /// when this shape's contours are merged into a fill owned by an enclosing group. depth
        /// counts nested group and array levels, and each recursion passes depth + 1.
        /// </summary>
        private static bool SupportsCore(Shape shape, bool flattenedByArray, int depth)
        {
            // Recursion-depth guard so unbounded hand-built or hostile shape graphs cannot spin forever.
            if (depth > MaxDepth) return false;

            // A shape with no 2D display geometry has nothing for this path to read, so it returns
            // false straight away.
            if (shape is not IDisplay2DProvider) return false;
            // Codes are settled inside this branch. A 3D model surface disqualifies them, and
            // under fill flattening so does a descendant that needs BRep. Otherwise the code's own
            // flag answers. The engraving, group and array checks below are never reached for a
            // code.
            if (shape is CodeBase code)
            {
                if (code.Engraving is { Enable3D: true, Model3D: not null }) return false;
                if (flattenedByArray && DirectDisplay2DHelper.RequiresBRepForCodeDescendants(code, 0)) return false;
                return code.SupportsDirectCodeGeometry;
            }
            // Image-generated contours and point-cloud text are always refused, whatever their
            // engraving.
            if (shape is ImageGeneratedShape) return false;
            if (shape is Text { IsPointCloudMode: true }) return false;
            if (shape is PathCurve curve && !SupportsDirectPathCurve(curve)) return false;
            // An active display preview blocks a path curve only when it is flattened into a
            // group's fill. The same curve marked on its own is not rejected by this test.
            if (flattenedByArray && shape is PathCurve clippedArrayCopy &&
                clippedArrayCopy.IsDisplayPreviewActive) return false;
            // These analytic curve types are excluded outright, before their engraving is
            // inspected.
            if (shape is Circle or Ellipse or ArcCurve or EllipticArc or BezierCurve or CompositeArcCurve) return false;
            // For a shape that is not IEngravable, the engraving passed is null, so only the array
            // exemption and the 3D test inside SupportsEngraving can matter.
            if (!SupportsEngraving(shape as IDisplay2DProvider, (shape as IEngravable)?.Engraving)) return false;

            // A group with no children is refused. A group that does not own a fill is accepted
            // without inspecting its children, because _BuildGroupTracks later converts each child
            // separately. A fill-owning group needs every child to supply fill contours. If the
            // children pass, control falls through to the final true.
            if (shape is Group2D group)
            {
                var children = group.Children;
                if (children == null || children.Count == 0) return false;
                if (!GroupOwnsFill(group)) return true;
                foreach (var child in children)
                    if (child?.Shape == null || !SupportsCombinedFillContours(child.Shape, depth + 1))
                        return false;
            }
            // An array is accepted as soon as it has a source. The source itself is not examined
            // on this path, only its presence.
            if (shape is MatrixArrayShape || shape is RingArrayShape)
            {
                var source = (shape as MatrixArrayShape)?.SourceShape ?? (shape as RingArrayShape)?.SourceShape;
                return source != null;
            }

            return true;
        }

        /// <summary>
        /// Decides whether a shape can contribute contours to a fill owned by an enclosing group.
        /// Nested groups must qualify child by child, even when they have no fill of their own.
        /// Arrays qualify only through their source. Any other shape is checked by SupportsCore
        /// with flattening set.
        /// </summary>
        private static bool SupportsCombinedFillContours(Shape shape, int depth)
        {
            if (shape == null || depth > MaxDepth) return false;
            // This 3D-model test comes before the group and array branches, which return without
            // ever calling SupportsCore or SupportsEngraving.
            if (shape is IEngravable engravable && engravable.Engraving is { Enable3D: true, Model3D: not null })
                return false;
            if (shape is Group2D group)
            {
                if (group.Children == null || group.Children.Count == 0) return false;
                foreach (var child in group.Children)
                    if (child?.Shape == null || !SupportsCombinedFillContours(child.Shape, depth + 1))
                        return false;
                return true;
            }
            if (shape is MatrixArrayShape matrixSource)
            {
                var source = matrixSource.SourceShape;
                // A non-null serial state is rejected. That is the same state the array builders
                // use to reconvert every copy separately. A missing source also returns false.
                if (source == null || AutoTextShapeTraversal.CreateArraySerialState(
                        source, matrixSource.ProtectSerialText) != null)
                    return false;
                return SupportsCombinedFillContours(source, depth + 1);
            }
            if (shape is RingArrayShape ringSource)
            {
                var source = ringSource.SourceShape;
                if (source == null || AutoTextShapeTraversal.CreateArraySerialState(
                        source, ringSource.ProtectSerialText) != null)
                    return false;
                return SupportsCombinedFillContours(source, depth + 1);
            }
            // Leaf shapes reuse the full single-shape check, carrying the current depth and marked
            // as array-flattened.
            return SupportsCore(shape, flattenedByArray: true, depth);
        }

        /// <summary>
        /// Checks whether the engraving settings can be marked directly: a 3D model surface cannot, arrays always can,
        /// and any enabled fill slot is only permitted when the shape answers <c>IDisplay2DProvider.SupportsDirectHatch</c>.
        /// </summary>
        private static bool SupportsEngraving(IDisplay2DProvider? provider, EngravingConfig? eng)
        {
            // The 3D test runs before the array exemption, so an array carrying a 3D model surface
            // is still refused.
            if (eng is { Enable3D: true, Model3D: not null }) return false;
            if (provider is MatrixArrayShape or RingArrayShape) return true;
            if (eng is not null)
            {
                // Any one of the three slots counts. For example, if IsFillEnabled is false but
                // Slot2Enabled is true with a non-None Slot2Style, hatchEnabled is true.
                bool hatchEnabled = (eng.IsFillEnabled && eng.Style is not HatchStyle.None)
                    || (eng.Slot2Enabled && eng.Slot2Style is not HatchStyle.None)
                    || (eng.Slot3Enabled && eng.Slot3Style is not HatchStyle.None);
                // SupportsCore has already confirmed that the shape implements IDisplay2DProvider,
                // so the null-forgiving access holds for that caller.
                if (hatchEnabled && !provider!.SupportsDirectHatch) return false;
            }

            return true;
        }

        private static bool SupportsDirectPathCurve(PathCurve pathCurve)
        {
            // When Operands is null, the null-conditional comparison evaluates to false and does
            // not reject the curve. Only two or more operands do.
            if (pathCurve == null
                || pathCurve.TransientCurvePaths != null
                || pathCurve.IsSkipped
                || pathCurve.Operands?.Count >= 2
                || !pathCurve.HasPathData)
                return false;

            // Compact polyline storage is judged by its own validator, and the baked-segment scan
            // below is skipped entirely.
            if (pathCurve.UsesCompactPolylinePaths)
                return pathCurve.HasValidCompactLinePaths();

            // Only connected, finite line segments in the baked paths qualify; any curve segment keeps the geometry path.
            bool hasExplicitLinePath = false;
            // Every baked path must consist only of finite Line segments, chained end to start. A
            // single curve segment, NaN coordinate or gap rejects the whole curve.
            foreach (var serializedPath in pathCurve.BakedCurvePaths)
            {
                // Null or empty paths are skipped without failing, but they do not count toward
                // hasExplicitLinePath either.
                if (serializedPath?.Segments == null || serializedPath.Segments.Count == 0) continue;
                Boolean2DTool.SerializedSegment? first = null, previous = null;
                foreach (var segment in serializedPath.Segments)
                {
                    if (segment == null || segment.Type != Boolean2DTool.CurveSegmentType.Line
                        || !IsFinitePoint(segment.StartX, segment.StartY)
                        || !IsFinitePoint(segment.EndX, segment.EndY))
                        return false;
                    // Continuity uses exact equality with no tolerance. A previous end at (1, 0)
                    // followed by a start at (1.0000001, 0) rejects the curve.
                    if (previous is not null
                        && (previous.EndX != segment.StartX || previous.EndY != segment.StartY))
                        return false;
                    // first is captured only once per path, and previous follows the last segment.
                    // Together they let the closed-path test compare the path's two ends.
                    first ??= segment;
                    previous = segment;
                    hasExplicitLinePath = true;
                }

                // A path flagged closed must end exactly where its first segment starts. An open
                // path skips this test.
                if (serializedPath.IsClosed && first is not null && previous is not null
                    && (previous.EndX != first.StartX || previous.EndY != first.StartY))
                    return false;
            }
            // At least one line segment must exist across all baked paths, so a curve whose paths
            // are all empty returns false.
            return hasExplicitLinePath;
        }

        private static bool IsFinitePoint(double x, double y)
            => !double.IsNaN(x) && !double.IsInfinity(x) && !double.IsNaN(y) && !double.IsInfinity(y);

        /// <summary>
        /// This overload applies the default chord deflection of 0.005, with no group-leaf
        /// preservation and no geometry override.
        /// </summary>
        public static List<LaserTrack> BuildTracks(Shape shape, Trsf transform)
            => BuildTracks(shape, transform, 0.005);

        /// <summary>
        /// Converts <paramref name="shape"/>'s 2D display geometry (outlines + hatch lines)
        /// into <see cref="LaserTrack"/>s, transforming local 2D coords through <paramref name="transform"/>.
        /// </summary>
        internal static List<LaserTrack> BuildTracks(Shape shape, Trsf transform, double chordDeflection,
                                                     bool preserveGroupLeaves = false,
                                                     Shape? geometrySource = null)
        {
            // An ordered program conversion takes precedence when the converter handles the shape.
            if (new SketchConverter(chordDeflection).TryConvertOrderedProgram(shape,
                    () => BuildTracks(shape, transform, chordDeflection, preserveGroupLeaves, geometrySource),
                    out var orderedProgramTracks))
                return orderedProgramTracks!;

            // The using declarations keep the participation, text-history and log-capture scopes
            // open until the method returns, so stamping, snapshot attachment and the commit all
            // happen inside them. A conversion that suppresses geometry returns only the shape's
            // control records.
            using var participation = ObjectMarkingParticipation.EnterConversion(shape);
            if (participation.SuppressesGeometry) return ObjectMarkingParticipation.ControlRecords(shape);
            using var textHistory = AutoTextGeometryHistory.BeginConversion(shape);
            using var logCapture = ProductionLogTextCapture.Begin(shape);
            var tracks = Object25DTrackHeight.Stamp(shape,
                BuildTracksCore(shape, transform, chordDeflection, preserveGroupLeaves, geometrySource));
            // Text history is completed with success only when at least one track was produced,
            // control-only tracks included.
            textHistory?.Complete(tracks.Count > 0);
            ObjectProcessSnapshot.Attach(shape, tracks);
            // The log capture is committed only if some track carries points and is not a delay,
            // input-wait or output-write record. Output made up purely of control records leaves
            // the capture uncommitted.
            if (tracks.Any(track => track?.Points?.Count > 0
                                    && !track.IsDelayOnly && !track.IsInputWait && !track.IsOutputWrite))
                logCapture?.Commit();
            return tracks;
        }

        /// <summary>
        /// Builds tracks for arrays, groups and 2.5D/sloped-plane shapes that need height-aware conversion.
        /// Returns false when the shape must take another conversion path.
        /// </summary>
        internal static bool TryBuildObject25DCompositeTracks(Shape shape, Trsf transform,
            out List<LaserTrack>? tracks, double chordDeflection = 0.005, bool preserveGroupLeaves = false)
        {
            // tracks stays null on every path that returns false.
            tracks = null;
            // Only arrays and groups that do not own a fill are handled here. Every other shape,
            // including a fill-owning group, returns false at once.
            if (!(shape is MatrixArrayShape || shape is RingArrayShape
                  || (shape is Group2D ownerGroup && !GroupOwnsFill(ownerGroup))))
                return false;

            var heightGroup = shape as Group2D;
            // A group whose 3D model is one of these standard solids is projected onto its
            // surface. It still requires 2.5D to be enabled somewhere in its tree, or the method
            // returns false.
            if (heightGroup?.Engraving is
                {
                    Enable3D: true,
                    Model3D: SphereModel or BowlModel or HalfPipeModel or ConeModel or BoxModel
                        or FrustumModel or PolygonalFrustumModel
                })
            {
                // A fresh reference-equality set is built for each HasEnabled25D call. Shapes that
                // compare equal but are distinct objects are still visited, while a repeated
                // object is visited only once.
                if (!HasEnabled25D(shape, new HashSet<Shape>(ReferenceEqualityComparer.Instance))) return false;
                tracks = BuildStandardGroupHeightTracks(heightGroup!, transform, chordDeflection, preserveGroupLeaves);
                return true;
            }

            // Computed once here and reused by the slope branch and by the final fallback test.
            bool has25D = HasEnabled25D(shape, new HashSet<Shape>(ReferenceEqualityComparer.Instance));
            if (shape is IEngravable { Engraving: { Enable3D: true, Model3D: SlopeModel slope } })
            {
                // The slope branch needs a valid BRep for its bounds, so shape errors or a null
                // BRep raise an exception instead of falling back.
                var brep = shape.GetBRep();
                if (shape.HasErrors || brep == null || brep.IsNull())
                    throw new InvalidOperationException("Sloped-plane projection failed.");
                // An explicitly disabled empty drawing is still converted, with the caller's
                // transform. Any resulting point is treated as an error rather than being marked.
                if (SlopeModel.IsExplicitlyDisabledEmptyDrawing(shape, brep))
                {
                    tracks = BuildTracks(shape, transform, chordDeflection, preserveGroupLeaves);
                    if (tracks.Any(track => track.Points?.Count > 0))
                        throw new InvalidOperationException(
                            "Empty sloped-plane geometry produced unexpected marking points.");
                    return true;
                }
                if (!has25D) return false;

                // The optimal box with its gap set to 0 gives exact extents. For example, x from 0
                // to 40 and y from 0 to 20 yield a width of 40, a height of 20 and a projection
                // centre of (20, 10, 0).
                using var box = new Bnd_Box();
                BRepBndLib.AddOptimal(brep, box, false, false);
                box.SetGap(0.0);
                double xMin = 0.0, yMin = 0.0, zMin = 0.0, xMax = 0.0, yMax = 0.0, zMax = 0.0;
                box.Get(ref xMin, ref yMin, ref zMin, ref xMax, ref yMax, ref zMax);
                // Tracks are built with the identity transform so that points remain in local XY
                // for the planarity test and the slope projection. The caller's transform is
                // applied only after each point is projected.
                tracks = BuildTracks(shape, Trsf.Identity, chordDeflection, preserveGroupLeaves);
                foreach (var track in tracks)
                {
                    for (int i = 0; i < track.Points.Count; i++)
                    {
                        var p = track.Points[i];
                        // Any sample more than 1e-6 off the local XY plane aborts the conversion.
                        if (System.Math.Abs(p.Z) > 1e-6)
                            throw new InvalidOperationException("Sloped-plane artwork must lie in its local XY plane.");
                        track.Points[i] = slope.ProjectPoint(p, xMax - xMin, yMax - yMin,
                            new Pnt((xMin + xMax) / 2.0, (yMin + yMax) / 2.0, 0.0)).Transformed(transform);
                    }
                }
                return true;
            }

            // Surface projections inside the shape are looked for only when the shape itself
            // carries no 3D model.
            bool containsProjection = shape is not IEngravable { Engraving: { Enable3D: true, Model3D: not null } }
                && DirectDisplay2DHelper.ContainsSurfaceProjection(shape);
            if (!has25D && !containsProjection)
            {
                // While Enabled is true this always returns false. With the switch off, it
                // continues only when the shape has explicitly disabled vector geometry and its
                // drawing is empty.
                if (Enabled || !SlopeModel.HasExplicitlyDisabledVectorGeometry(shape)
                    || !SlopeModel.IsExplicitlyDisabledEmptyDrawing(shape, shape.GetBRep()))
                    return false;
                tracks = BuildTracks(shape, transform, chordDeflection, preserveGroupLeaves);
                // As in the slope branch, an empty drawing must produce no points, or the
                // conversion throws.
                if (tracks.Any(track => track.Points?.Count > 0))
                    throw new InvalidOperationException("Empty composite geometry produced unexpected marking points.");
                return true;
            }

            // A tree with 2.5D enabled or with an embedded surface projection is converted by the
            // normal path. Its height handling is left to that path.
            tracks = BuildTracks(shape, transform, chordDeflection, preserveGroupLeaves);
            return true;
        }

        /// <summary>
        /// Builds a group's planar tracks and drops every sample onto the group's standard projection surface,
        /// subdividing line segments so they follow the surface height.
        /// </summary>
        private static List<LaserTrack> BuildStandardGroupHeightTracks(Group2D group, Trsf transform,
            double chordDeflection, bool preserveGroupLeaves)
        {
            // The stage-conversion geometry source provides the surface when it is a group.
            // Otherwise the group itself does.
            var surfaceGroup = ObjectEngravingStageConversion.GeometrySource(group) as Group2D ?? group;
            surfaceGroup.GetSurfacePlanarDrawing();
            // Tracks are built in local coordinates with the chord deflection capped at 0.003. An
            // input of 0.005 becomes 0.003, while 0.001 stays 0.001. The transform is applied per
            // projected sample further down.
            var tracks = BuildTracks(group, Trsf.Identity, System.Math.Min(0.003, chordDeflection), preserveGroupLeaves);
            // If no track has any point, the tracks are returned unprojected and no surface is
            // requested.
            if (!tracks.Any(track => track?.Points?.Count > 0)) return tracks;

            // Maps each original anchor or corner index to the projected index of that same
            // original point. Indices outside the original range are dropped. Index 0 maps to the
            // default 0, which is where the first projected point sits.
            static HashSet<int>? Remap(HashSet<int>? original, int[] indices)
            {
                if (original == null) return null;
                var remapped = new HashSet<int>();
                foreach (int index in original)
                    if (index >= 0 && index < indices.Length)
                        remapped.Add(indices[index]);
                return remapped;
            }

            using var surface = surfaceGroup.CreateStandardProjectionSurface();
            // A missing or null surface aborts the conversion instead of leaving the tracks flat.
            if (surface == null || surface.IsNull())
                throw new SurfaceMappingException("Group projection surface is unavailable.");

            using var intersector = new IntCurvesFace_ShapeIntersector();

            // Casts a downward ray from Z = 5000 over a parameter range of 10000, so hits between
            // Z = 5000 and Z = -5000 are found. The highest hit below 5000 wins and the point is
            // lifted 0.015 above it. With no hit, the point, Z included, comes back unchanged.
            Pnt Project(Pnt point)
            {
                using var ray = new gp_Lin(new Pnt(point.X, point.Y, 5000.0), new Dir(0.0, 0.0, -1.0));
                intersector.Perform(ray, 0.0, 10000.0);
                double top = double.NegativeInfinity;
                if (intersector.IsDone())
                {
                    // OCC intersection results are numbered from 1 to NbPnt inclusive.
                    for (int i = 1; i <= intersector.NbPnt(); i++)
                    {
                        double z = intersector.Pnt(i).Z;
                        if (z < 5000.0 && z > top) top = z;
                    }
                }
                return double.IsNegativeInfinity(top) ? point : new Pnt(point.X, point.Y, top + 0.015);
            }

            // The surface is loaded before any Project call. Project is invoked only in the loop
            // below, which runs after this line.
            intersector.Load(surface, 0.1);
            foreach (var track in tracks)
            {
                if (!(track?.Points?.Count > 0)) continue;
                // Point-cloud samples are projected one by one, with no subdivision between them.
                if (track.IsPointCloud)
                {
                    for (int i = 0; i < track.Points.Count; i++)
                        track.Points[i] = Project(track.Points[i]).Transformed(transform);
                    continue;
                }

                var original = track.Points;
                var projected = new List<Pnt>();
                var indexMap = new int[original.Count];
                projected.Add(Project(original[0]).Transformed(transform));
                // Each segment is split into ceil(length / 0.5) steps, clamped to between 1 and
                // 20000. A segment of length 1.2 gives 3 steps, sampled at t = 1/3, 2/3 and 1. A
                // zero-length segment gives a single step.
                for (int i = 1; i < original.Count; i++)
                {
                    Pnt from = original[i - 1], to = original[i];
                    int steps = (int)System.Math.Max(1.0,
                        System.Math.Min(20000.0, System.Math.Ceiling(from.Distance(to) / 0.5)));
                    for (int step = 1; step <= steps; step++)
                    {
                        double t = (double)step / steps;
                        // The final step reuses the exact original endpoint rather than an
                        // interpolated value, so vertices are not shifted by rounding.
                        var sample = step == steps
                            ? to
                            : new Pnt(from.X + (to.X - from.X) * t, from.Y + (to.Y - from.Y) * t,
                                from.Z + (to.Z - from.Z) * t);
                        projected.Add(Project(sample).Transformed(transform));
                    }
                    // Records where original point i landed, so Remap can move anchors and corners
                    // onto the matching projected sample.
                    indexMap[i] = projected.Count - 1;
                }
                // The track's point list is replaced with the denser projected list, and the
                // anchor and corner sets are remapped to match.
                track.Points = projected;
                track.AnchorIndices = Remap(track.AnchorIndices, indexMap);
                track.CornerIndices = Remap(track.CornerIndices, indexMap);
            }
            return tracks;
        }

        private static List<LaserTrack> BuildTracksCore(Shape shape, Trsf transform, double chordDeflection,
                                                         bool preserveGroupLeaves, Shape? geometrySource)
        {
            var tracks = new List<LaserTrack>();
            // A shape with no display geometry yields an empty list, not an error.
            if (shape is not IDisplay2DProvider) return tracks;
            if (shape is MatrixArrayShape matrix) return _BuildMatrixArrayTracks(matrix, transform, chordDeflection,
                preserveGroupLeaves);
            if (shape is RingArrayShape ring) return _BuildRingArrayTracks(ring, transform, chordDeflection,
                preserveGroupLeaves);
            // A group that owns a fill is not split into children. It falls through and is hatched
            // and outlined from its own display geometry.
            if (shape is Group2D g && !GroupOwnsFill(g)) return _BuildGroupTracks(g, transform, chordDeflection,
                preserveGroupLeaves);
            if (shape is CodeBase code) return _BuildCodeTracks(code, transform);

            // An explicit geometrySource overrides the stage-conversion source. Whichever is used
            // must implement IDisplay2DProvider, because it is cast on the next line.
            var source = geometrySource ?? ObjectEngravingStageConversion.GeometrySource(shape);
            var display = (IDisplay2DProvider)source;
            var eng = (shape as IEngravable)?.Engraving;
            var outlines = new List<LaserTrack>();
            var hatches = new List<LaserTrack>();

            // --- Outlines ---
            // A direct line path supplies its own polylines, dashed when its outline is enabled.
            IReadOnlyList<Pnt2d[]>? directOutlines = null;
            IReadOnlyList<Pnt2d[]>? outlinesForDisplay;
            // A direct line path keeps its full polylines in directOutlines, and the hatch stage
            // reuses them even when the outline is disabled. Dashing is applied when there is no
            // engraving or when the outline is enabled. A disabled outline yields no outline
            // polylines.
            if (source is PathCurve directPath && SupportsDirectPathCurve(directPath))
            {
                directOutlines = directPath.GetFullPolylinesForDirectMarking();
                outlinesForDisplay = eng is null || eng.IsOutlineEnabled
                    ? DashedPolyline2DHelper.Apply(directPath, directOutlines)
                    : Array.Empty<Pnt2d[]>();
            }
            else
                outlinesForDisplay = display.GetDisplayOutlines();
            if (outlinesForDisplay != null)
            {
                foreach (var polyline in outlinesForDisplay)
                {
                    // Polylines with fewer than two points cannot form a track and are skipped.
                    if (polyline == null || polyline.Length < 2) continue;

                    // A direct line path is emitted as independent two-point line tracks.
                    if (shape is PathCurve explicitPath && SupportsDirectPathCurve(explicitPath)
                        && !explicitPath.IsVectorUnionObject)
                    {
                        AddExplicitLinePathTracks(outlines, polyline, transform);
                        continue;
                    }

                    var track = new LaserTrack { FillStyle = HatchStyle.None };
                    // Authored polyline endpoints are kept exactly, without stitching.
                    bool authoredLine = shape is PolyLine authored && authored.PreserveSourceLineEndpoints;
                    if (authoredLine) track.StitchTolerance = 0.0;
                    for (int i = 0; i < polyline.Length; i++)
                        track.Points.Add(new Pnt(polyline[i].X, polyline[i].Y, 0).Transformed(transform));
                    // Close the contour only when its first and last points already
                    // coincide; any gap stays an open contour.
                    int count = track.Points.Count;
                    // Only tracks of three or more points can close. An authored line closes only
                    // on an exact match. Other tracks close when every axis differs by less than
                    // 1e-7; for example, a last point 5e-8 from the first closes.
                    if (count >= 3)
                    {
                        Pnt a = track.Points[0], b = track.Points[count - 1];
                        bool same = authoredLine
                            ? a.SquareDistance(b) == 0.0
                            : System.Math.Abs(a.X - b.X) < 1e-7 &&
                              System.Math.Abs(a.Y - b.Y) < 1e-7 &&
                              System.Math.Abs(a.Z - b.Z) < 1e-7;
                        if (same)
                        {
                            track.IsClosed = true;
                            // The last point is overwritten with the first so that a closed
                            // contour ends exactly on its start.
                            track.Points[count - 1] = a;
                        }
                    }
                    outlines.Add(track);
                }
            }

            // The authored outline policy is applied to the outlines alone, before any hatch
            // tracks exist.
            SketchConverter.ApplyAuthoredOutlinePolicy(shape, outlines);

            // --- Hatch lines ---
            if (eng != null && display.SupportsDirectHatch)
            {
                // Hatch contours are chosen in priority order. Direct path polylines come first.
                // Text then uses display polylines if it is a code, or its fill contours
                // otherwise. Vector shapes use their direct-hatch contours, and anything else uses
                // its display polylines.
                var hatchOutlines = directOutlines
                    ?? (source is Text hatchText
                        ? hatchText is CodeBase ? display.GetDisplayPolylines() : hatchText.GetTextFillContours()
                        : source is VectorShape vectorHatch ? vectorHatch.GetDirectHatchContours()
                        : display.GetDisplayPolylines());
                // The flag is true only for combined-object or vector-union path curves, and is
                // passed straight to the hatch generator.
                bool preserveRuler = shape is PathCurve { IsCombinedObject: true }
                    or PathCurve { IsVectorUnionObject: true };
                var jumpedText = source as Text;
                // With text jump active, the hatches from all slots are pooled and ordered
                // together once every slot has been generated, rather than being emitted slot by
                // slot.
                var jumpedHatches = jumpedText?.UsesTextJump == true
                    ? new List<(Pnt2d[], EngravingConfig, AutoHatchOutputSource)>() : null;
                // Each enabled slot is hatched separately, in slot order 1, 2, 3.
                foreach (var fill in GetEnabledFillSlotConfigs(eng))
                {
                    // When an explicit geometry source is given, 3D is turned off on the slot
                    // config used for this hatch.
                    if (geometrySource != null) fill.Enable3D = false;
                    var outputSource = new AutoHatchOutputSource(eng, fill);
                    var fillHatches = DirectHatchHelper.Hatches(hatchOutlines,
                        fill, preserveRuler);
                    if (jumpedHatches != null)
                    {
                        foreach (var hatch in fillHatches)
                            jumpedHatches.Add((hatch, fill, outputSource));
                        continue;
                    }
                    // Flat output packs each segment as four doubles: x1, y1, x2, y2. A 12-element
                    // array yields three two-point tracks. Any leftover elements beyond a multiple
                    // of four are ignored by the integer division.
                    if (fillHatches is FlatHatchSegments flat)
                    {
                        var flatData = flat.Flat;
                        int segments = flatData.Length / 4;
                        for (int i = 0; i < segments; i++)
                        {
                            int j = i * 4;
                            var track = CreateHatchTrack(fill, outputSource);
                            track.Points.Add(new Pnt(flatData[j], flatData[j + 1], 0).Transformed(transform));
                            track.Points.Add(new Pnt(flatData[j + 2], flatData[j + 3], 0).Transformed(transform));
                            hatches.Add(track);
                        }
                    }
                    else if (fillHatches != null)
                            foreach (Pnt2d[] hatchLine in fillHatches)
                        {
                            // Hatch lines with fewer than two points are dropped.
                            if (hatchLine == null || hatchLine.Length < 2) continue;
                            var track = CreateHatchTrack(fill, outputSource);
                            for (int i = 0; i < hatchLine.Length; i++)
                                track.Points.Add(new Pnt(hatchLine[i].X, hatchLine[i].Y, 0).Transformed(transform));
                            hatches.Add(track);
                        }
                }
                if (jumpedHatches != null)
                {
                    var order = new List<int>();
                    // Jump reorders the pooled lines and fills order with the pooled index behind
                    // each output. That index recovers the slot config and output source for the
                    // output's track.
                    var jumpedOutputs = TextContourOperations.Jump(
                        jumpedHatches.Select(h => h.Item1).ToArray(), jumpedText!.JumpSize, order, 1e-9);
                    for (int output = 0; output < jumpedOutputs.Count; output++)
                    {
                        var hatch = jumpedHatches[order[output]];
                        var track = CreateHatchTrack(hatch.Item2, hatch.Item3);
                        foreach (var point in jumpedOutputs[output])
                            track.Points.Add(new Pnt(point.X, point.Y, 0).Transformed(transform));
                        hatches.Add(track);
                    }
                }
            }

            // Without an engraving, fill is placed before outline. The flag only picks which of
            // the two lists comes first in the result.
            bool fillBeforeOutline = eng?.FillBeforeOutline ?? true;
            if (fillBeforeOutline)
            {
                tracks.AddRange(hatches);
                tracks.AddRange(outlines);
            }
            else
            {
                tracks.AddRange(outlines);
                tracks.AddRange(hatches);
            }
            // Output-source tagging runs once on the final ordered list, after hatches and
            // outlines have been merged.
            new SketchConverter(chordDeflection).TagAggregateOutputSources(shape, tracks, false);
            return tracks;
        }

        private static void AddExplicitLinePathTracks(
            List<LaserTrack> destination, Pnt2d[] polyline, Trsf transform)
        {
            // The caller has already ensured at least two points. Each consecutive pair becomes an
            // independent open two-point track.
            var previous = new Pnt(polyline[0].X, polyline[0].Y, 0).Transformed(transform);
            for (int i = 1; i < polyline.Length; i++)
            {
                var current = new Pnt(polyline[i].X, polyline[i].Y, 0).Transformed(transform);
                // Segments whose squared length is at most 1e-24, meaning a length of at most
                // 1e-12, are skipped, and previous still advances to the current point.
                if (previous.SquareDistance(current) <= 1.0e-24) { previous = current; continue; }
                destination.Add(new LaserTrack
                {
                    FillStyle = HatchStyle.None,
                    Points = new List<Pnt> { previous, current }
                });
                previous = current;
            }
        }

        /// <summary>
        /// Builds tracks from a <see cref="Group2D"/> by transforming its child shapes
        /// through the group's own transformation matrix.
        /// </summary>
        internal static List<LaserTrack> _BuildGroupTracks(Group2D group, Trsf bodyTransform,
                                                           double chordDeflection = 0.005,
                                                           bool preserveGroupLeaves = false)
        {
            var tracks = new List<LaserTrack>();
            if (group?.Children == null) return tracks;

            // The group contributes only its X/Y scale here. Each child adds its own offset and
            // rotate/skew/mirror matrix below.
            var groupMatrix = Affine2D.Scale(group.ScaleX, group.ScaleY);

            foreach (var child in group.Children)
            {
                if (child?.Shape == null) continue;

                var childMatrix = Affine2D.Translate(child.OffsetX, child.OffsetY);
                childMatrix = childMatrix.Multiply(Affine2D.RotSkewMirror(
                    child.Rotation, child.SkewX, child.SkewY, child.MirrorX, child.MirrorY));
                var finalMatrix = groupMatrix.Multiply(childMatrix);

                // Convert the child in its local frame with a chord budget scaled for the child transform.
                var localConverter = new SketchConverter(LocalChordDeflection(finalMatrix, chordDeflection));
                var childTracks = localConverter.ConvertEmbeddedShapeToTracks(
                    child.Shape, preserveGroupLeaves: preserveGroupLeaves);

                foreach (var track in childTracks)
                {
                    if (track == null) continue;

                    // The child's tracks are in its own local coordinates. Only X and Y go through
                    // the 2D matrix, and Z is carried through unchanged.
                    for (int i = 0; i < track.Points.Count; i++)
                    {
                        var p = track.Points[i];
                        var (nx, ny) = finalMatrix.TransformPoint(p.X, p.Y);
                        track.Points[i] = new Pnt(nx, ny, p.Z);
                    }

                    // A pen already set on the track, meaning any value of 0 or more, is kept.
                    // Only a negative, unset pen takes the child's pen number.
                    if (track.PenIndex < 0) track.PenIndex = child.PenNumber;
                    // In dashed mode, dashes are cut after the group matrix and before the body
                    // transform, so dash lengths are measured in the group's coordinate space.
                    if (!group.DashedMode)
                    {
                        for (int i = 0; i < track.Points.Count; i++)
                            track.Points[i] = track.Points[i].Transformed(bodyTransform);
                        tracks.Add(track);
                    }
                    else
                    {
                        foreach (var dashedTrack in _ApplyDashedOutline(group, track))
                        {
                            for (int i = 0; i < dashedTrack.Points.Count; i++)
                                dashedTrack.Points[i] = dashedTrack.Points[i].Transformed(bodyTransform);
                            tracks.Add(dashedTrack);
                        }
                    }
                }
            }

            return tracks;
        }

        /// <summary>
        /// Places already converted source tracks as one array unit: unit affine, residual transform,
        /// dashing and the body transform.
        /// </summary>
        internal static List<LaserTrack> TransformSingleArrayUnitTracks(Shape2D array, IUnitArrayShape unit,
            Shape source, List<LaserTrack> sourceTracks, Trsf bodyTransform)
        {
            // The unit affine is applied only when some track has points, and missing source
            // bounds then abort. The residual transform, dashing and body transform run even for
            // control-only tracks.
            if (sourceTracks.Any(track => track.Points?.Count > 0))
            {
                if (array is not ModifierBase2D modifier
                    || !TryGetArraySourceBounds(modifier, source, out double minX, out double minY,
                        out double maxX, out double maxY))
                    throw new InvalidOperationException(
                        "The complete array source bounds could not be determined; no marking geometry was produced.");
                ApplyUnitAffine(sourceTracks, unit, minX, minY, maxX, maxY);
            }
            ArrayAffineMath.Apply(sourceTracks, unit.ResidualTransform);
            return new List<LaserTrack>(_ApplyCompositeDashedOutlineAndTransform(array, sourceTracks, bodyTransform));
        }

        private static List<LaserTrack> _BuildMatrixArrayTracks(MatrixArrayShape array, Trsf bodyTransform,
            double chordDeflection, bool preserveGroupLeaves = false)
        {
            var tracks = new List<LaserTrack>();
            var source = array?.SourceShape;
            if (source == null) return tracks;

            // One converter is used for every copy, with a chord tolerance tight enough for the
            // array's unit placement.
            var converter = new SketchConverter(ArraySourceChordDeflection(array!, chordDeflection));
            var serialState = AutoTextShapeTraversal.CreateArraySerialState(source, array!.ProtectSerialText);
            // Advance counts are gathered only when serial text is not protected, because only
            // then are copies re-attributed.
            var advanceCounts = array.ProtectSerialText ? null : AutoTextShapeTraversal.GetAdvanceCounts(source);
            // Without serial state, the source is converted once on first use and cached, and
            // every copy is a clone of that conversion.
            List<LaserTrack>? sharedSourceTracks = null;
            try
            {
                int copy = 0;
                foreach (var (offsetX, offsetY) in array.GetCopyOffsets())
                {
                    // The serial state is applied with the zero-based copy index before copy is
                    // incremented. The skipped referenced original therefore still consumes serial
                    // index 0, while the copy == 1 test sees the one-based value.
                    serialState?.Apply(copy);
                    copy++;
                    if (array.SkipsReferencedOriginal && copy == 1) continue;

                    List<LaserTrack> sourceTracks;
                    if (serialState != null)
                        sourceTracks = ConvertArraySourceTracks(converter, array, source, preserveGroupLeaves);
                    else
                        sourceTracks = sharedSourceTracks ??=
                            ConvertArraySourceTracks(converter, array, source, preserveGroupLeaves);

                    // Copies are cloned so that placing one copy never moves the cached shared
                    // conversion. Cloning also gives each copy fresh stage-occurrence ids.
                    var copyTracks = CloneTracks(sourceTracks);
                    if (!array.ProtectSerialText)
                        MarkOutputAttribution.OffsetSerialArrayCopy(copyTracks, copy - 1, advanceCounts);
                    if (copyTracks.Any(track => track.Points?.Count > 0))
                    {
                        // Bounds are looked up per copy because serial state may have changed the
                        // source geometry.
                        if (!TryGetArraySourceBounds(array, source, out double minX, out double minY,
                                out double maxX, out double maxY))
                            throw new InvalidOperationException(
                                "The complete array source bounds could not be determined; no marking geometry was produced.");
                        // Placement order is unit affine about the source-bounds centre, then the
                        // copy offset, then the residual transform. Dashing and the body transform
                        // follow.
                        ApplyUnitAffine(copyTracks, array, minX, minY, maxX, maxY);
                        TranslateTracks(copyTracks, offsetX, offsetY);
                    }
                    ArrayAffineMath.Apply(copyTracks, array.ResidualTransform);
                    tracks.AddRange(_ApplyCompositeDashedOutlineAndTransform(array, copyTracks, bodyTransform));
                }
            }
            finally
            {
                // Restoring in finally puts the source's serial values back even when a copy
                // throws.
                serialState?.Restore();
            }
            return tracks;
        }

        private static List<LaserTrack> _BuildRingArrayTracks(RingArrayShape array, Trsf bodyTransform,
            double chordDeflection, bool preserveGroupLeaves = false)
        {
            var tracks = new List<LaserTrack>();
            var source = array?.SourceShape;
            if (source == null) return tracks;

            var converter = new SketchConverter(ArraySourceChordDeflection(array!, chordDeflection));
            var serialState = AutoTextShapeTraversal.CreateArraySerialState(source, array!.ProtectSerialText);
            var advanceCounts = array.ProtectSerialText ? null : AutoTextShapeTraversal.GetAdvanceCounts(source);
            try
            {
                // The unit is converted with serial index 0 applied. With no serial state, this
                // single conversion serves every copy.
                serialState?.Apply(0);
                var unitTracks = CloneTracks(ConvertArraySourceTracks(converter, array, source, preserveGroupLeaves));

                // A control-only source emits its records once per copy without any placement.
                if (!unitTracks.Any(track => track.Points?.Count > 0))
                {
                    int count = System.Math.Max(1, array.TotalCount);
                    double step = array.EvenDistribution ? 360.0 / count : array.ObjectAngle;
                    double direction = array.CounterClockwise ? 1.0 : -1.0;
                    for (int copy = 0; copy < count; copy++)
                    {
                        // The double modulo maps negative angles into [0, 360). For example, -90
                        // becomes 270.
                        double normalized = ((array.StartAngle + copy * step * direction) % 360.0 + 360.0) % 360.0;
                        if (count > 1 && array.Predecessor is BodyShapeOperand
                            && (normalized < 1e-6 || normalized > 359.999999))
                            continue;
                        serialState?.Apply(copy);
                        var copyTracks = serialState == null
                            ? CloneTracks(unitTracks)
                            : ConvertArraySourceTracks(converter, array, source, preserveGroupLeaves);
                        // If a per-copy reconversion suddenly produces points, the ring is aborted
                        // rather than marked unplaced.
                        if (copyTracks.Any(track => track.Points?.Count > 0))
                            throw new InvalidOperationException("Ring-array geometry changed after a control-only source.");
                        tracks.AddRange(copyTracks);
                    }
                    return tracks;
                }

                if (!TryGetArraySourceBounds(array, source, out double minX, out double minY,
                        out double maxX, out double maxY))
                    throw new InvalidOperationException(
                        "The complete array source bounds could not be determined; no marking geometry was produced.");
                // The unit affine is applied once to the shared unit tracks. Copies cloned from
                // them are already adjusted.
                ApplyUnitAffine(unitTracks, array, minX, minY, maxX, maxY);

                // A single-copy ring skips ring placement and only gets the residual transform,
                // dashing and the body transform.
                if (array.TotalCount <= 1)
                {
                    ArrayAffineMath.Apply(unitTracks, array.ResidualTransform);
                    tracks.AddRange(_ApplyCompositeDashedOutlineAndTransform(array, unitTracks, bodyTransform));
                    return tracks;
                }

                if (!TryGetUnitBounds(array, source, out double unitMinX, out double unitMinY,
                        out double unitMaxX, out double unitMaxY))
                    throw new InvalidOperationException(
                        "The complete array unit bounds could not be determined; no marking geometry was produced.");

                // The unit's centre, taken before the residual transform, sits at angle 0 on the
                // ring, so the ring centre is the radius to its left. A unit centre of (50, 10)
                // with radius 30 puts the ring centre at (20, 10).
                double unitCenterX = (unitMinX + unitMaxX) * 0.5;
                double unitCenterY = (unitMinY + unitMaxY) * 0.5;
                double ringCenterX = unitCenterX - array.Radius;
                double ringCenterY = unitCenterY;
                int total = System.Math.Max(1, array.TotalCount);
                double angleStep = array.EvenDistribution ? 360.0 / total : array.ObjectAngle;
                double sign = array.CounterClockwise ? 1.0 : -1.0;
                for (int copy = 0; copy < total; copy++)
                {
                    double angle = array.StartAngle + copy * angleStep * sign;
                    double normalized = (angle % 360.0 + 360.0) % 360.0;
                    // TotalCount is greater than 1 here because the single-copy case has already
                    // returned. Any copy landing on 0° is skipped when the predecessor is a body
                    // operand, and it still consumes its copy index.
                    if (array.Predecessor is BodyShapeOperand && (normalized < 1e-6 || normalized > 359.999999))
                        continue;

                    List<LaserTrack> copyTracks;
                    if (serialState == null)
                        copyTracks = CloneTracks(unitTracks);
                    else
                    {
                        // With serial state, each copy is reconverted and its unit affine uses
                        // freshly computed source bounds. The placement below still uses the unit
                        // centre computed before the loop.
                        serialState.Apply(copy);
                        copyTracks = ConvertArraySourceTracks(converter, array, source, preserveGroupLeaves);
                        if (copyTracks.Any(track => track.Points?.Count > 0))
                        {
                            if (!TryGetArraySourceBounds(array, source, out minX, out minY, out maxX, out maxY))
                                throw new InvalidOperationException(
                                    "The complete array source bounds could not be determined; no marking geometry was produced.");
                            ApplyUnitAffine(copyTracks, array, minX, minY, maxX, maxY);
                        }
                    }
                    if (!array.ProtectSerialText)
                        MarkOutputAttribution.OffsetSerialArrayCopy(copyTracks, copy, advanceCounts);

                    double radians = angle * System.Math.PI / 180.0;
                    // Rotating copies turn about the ring centre, so the copy at angle 0 stays
                    // where the unit is. Non-rotating copies are translated instead. In the
                    // example above, at 90° the target is (20, 40) and the shift is (-30, 30).
                    if (array.RotateObjects)
                        RotateTracks(copyTracks, ringCenterX, ringCenterY, radians);
                    else
                    {
                        double targetX = ringCenterX + array.Radius * System.Math.Cos(radians);
                        double targetY = ringCenterY + array.Radius * System.Math.Sin(radians);
                        TranslateTracks(copyTracks, targetX - unitCenterX, targetY - unitCenterY);
                    }
                    ArrayAffineMath.Apply(copyTracks, array.ResidualTransform);
                    tracks.AddRange(_ApplyCompositeDashedOutlineAndTransform(array, copyTracks, bodyTransform));
                }
            }
            finally
            {
                serialState?.Restore();
            }
            return tracks;
        }

        /// <summary>Chord tolerance in local coordinates that keeps <paramref name="target"/> after the linear transform.</summary>
        internal static double LocalChordDeflection(Affine2D linear, double target)
        {
            // Only the 2×2 linear part of the affine is passed. A non-finite or non-positive
            // result throws, and the returned value is never larger than the target.
            double local = ManagedCurveTessellator.GetStrictLocalTolerance(
                linear.M11, linear.M12, linear.M21, linear.M22, target);
            if (!double.IsFinite(local) || local <= 0.0)
                throw new InvalidOperationException(
                    "The curve sampling budget cannot be represented under this affine transform.");
            return System.Math.Min(target, local);
        }

        /// <summary>Smallest local chord tolerance over every placement of the array's source unit.</summary>
        internal static double ArraySourceChordDeflection(IUnitArrayShape unit, double target)
        {
            // The source placement combines the unit adjustment with the unit's
            // rotate/skew/mirror, followed by the array's residual matrix.
            var unitMatrix = unit.UnitAdjustment.Matrix.Multiply(Affine2D.RotSkewMirror(
                unit.UnitRotation, unit.UnitSkewX, unit.UnitSkewY, unit.UnitMirrorX, unit.UnitMirrorY));
            var residual = unit.ResidualTransform.Matrix;
            // Matrix arrays, non-rotating rings and single-copy rings have one linear placement,
            // so one tolerance is enough.
            if (unit is not RingArrayShape ring || !ring.RotateObjects || ring.TotalCount <= 1)
                return LocalChordDeflection(residual.Multiply(unitMatrix), target);

            double deflection = target;
            int count = System.Math.Max(1, ring.TotalCount);
            double step = ring.EvenDistribution ? 360.0 / count : ring.ObjectAngle;
            double direction = ring.CounterClockwise ? 1.0 : -1.0;
            // A rotating ring takes the smallest tolerance over every copy's rotation, converted
            // here from degrees to radians. The one conversion then satisfies all copies.
            for (int i = 0; i < count; i++)
            {
                var rotation = Affine2D.RotSkewMirror(
                    (ring.StartAngle + i * step * direction) * System.Math.PI / 180.0, 0.0, 0.0, false, false);
                deflection = System.Math.Min(deflection,
                    LocalChordDeflection(residual.Multiply(rotation).Multiply(unitMatrix), target));
            }
            return deflection;
        }

        /// <summary>
        /// Deep-clones tracks; each distinct engraving stage occurrence receives a fresh program occurrence id
        /// so copies do not share stage identity with their source.
        /// </summary>
        private static List<LaserTrack> CloneTracks(IReadOnlyList<LaserTrack>? source)
        {
            // A null source yields an empty list, and null entries are dropped rather than cloned.
            var clones = new List<LaserTrack>(source?.Count ?? 0);
            if (source == null) return clones;

            Dictionary<Guid, Guid>? occurrenceIds = null;
            Dictionary<ObjectEngravingStageOccurrence, ObjectEngravingStageOccurrence>? stages = null;
            foreach (var track in source)
            {
                if (track == null) continue;
                var clone = track.DeepClone();
                var stage = clone.EngravingStage;
                // Tracks that share one stage object share one remapped stage. Distinct stages
                // with the same ProgramOccurrenceId receive the same new id, so the grouping is
                // preserved while ids differ from the source. Both dictionaries are created only
                // once a stage is met.
                if (stage != null)
                {
                    occurrenceIds ??= new Dictionary<Guid, Guid>();
                    stages ??= new Dictionary<ObjectEngravingStageOccurrence, ObjectEngravingStageOccurrence>();
                    if (!stages.TryGetValue(stage, out var remapped))
                    {
                        if (!occurrenceIds.TryGetValue(stage.ProgramOccurrenceId, out var newId))
                            occurrenceIds.Add(stage.ProgramOccurrenceId, newId = Guid.NewGuid());
                        remapped = stage with { ProgramOccurrenceId = newId };
                        stages.Add(stage, remapped);
                    }
                    clone.EngravingStage = remapped;
                }
                clones.Add(clone);
            }
            return clones;
        }


        private static List<LaserTrack> _BuildCodeTracks(CodeBase code, Trsf transform)
        {
            // A code with no marking parts converts to an empty list rather than null.
            return BuildCodeMarkingTracks(code, transform) ?? new List<LaserTrack>();
        }

        /// <summary>
        /// Converts a code's marking parts into tracks. Returns null when the code provides no marking parts.</summary>
        internal static List<LaserTrack>? BuildCodeMarkingTracks(CodeBase code, Trsf transform,
            bool cylinderPlanarSource = false)
        {
            // The cylinderPlanarSource flag is passed straight to the code. A false return means
            // null, which callers can tell apart from an empty result.
            if (!code.TryGetMarkingParts(out var parts, cylinderPlanarSource)) return null;
            var tracks = new List<LaserTrack>();
            foreach (var part in parts)
            {
                // Each part with a fill shares one output source across all its dot and polyline
                // tracks. Parts without a fill produce plain tracks.
                var partHatchSource = part.Fill == null ? null
                    : new AutoHatchOutputSource(code.Engraving, part.Fill);
                foreach (var point in part.Points)
                {
                    var track = part.Fill != null ? CreateHatchTrack(part.Fill, partHatchSource) : new LaserTrack();
                    // Each dot becomes a single-point dot track.
                    track.IsPointCloud = true;
                    track.IsDotMode = true;
                    track.Points.Add(new Pnt(point.X, point.Y, 0).Transformed(transform));
                    tracks.Add(track);
                }
                foreach (var polyline in part.Polylines)
                {
                    if (polyline == null || polyline.Length < 2) continue;
                    var track = part.Fill != null ? CreateHatchTrack(part.Fill, partHatchSource) : new LaserTrack();
                    for (int i = 0; i < polyline.Length; i++)
                        track.Points.Add(new Pnt(polyline[i].X, polyline[i].Y, 0).Transformed(transform));
                    // Polylines close under the same 1e-7 per-axis test as ordinary outlines, with
                    // the endpoint snapped to the first point. There is no exact-match authored
                    // mode here.
                    int count = track.Points.Count;
                    if (count >= 3)
                    {
                        Pnt a = track.Points[0], b = track.Points[count - 1];
                        bool same = System.Math.Abs(a.X - b.X) < 1e-7 &&
                                    System.Math.Abs(a.Y - b.Y) < 1e-7 &&
                                    System.Math.Abs(a.Z - b.Z) < 1e-7;
                        if (same)
                        {
                            track.IsClosed = true;
                            track.Points[count - 1] = a;
                        }
                    }
                    tracks.Add(track);
                }
            }
            return tracks;
        }

        private static List<LaserTrack> ConvertArraySourceTracks(
            SketchConverter converter, ModifierBase2D array, Shape source, bool preserveGroupLeaves = false)
        {
            // A source that shares a cylinder projection with the array uses the shared
            // conversion. Anything else is converted as an embedded shape.
            var tracks = ArrayCylinderSource.SharesProjection(array, source)
                ? converter.ConvertSharedCylinderArraySourceTracks(array, source)
                : converter.ConvertEmbeddedShapeToTracks(source, preserveGroupLeaves);
            // Single-source matrix arrays and single-copy rings return without the
            // coordinate-system mapping below.
            if (((array as MatrixArrayShape)?.IsSingleSourceUnit == true)
                || (array is RingArrayShape ring && ring.TotalCount <= 1)) return tracks;
            // Map the tracks from the predecessor body's coordinate system into the array's.
            if (array.Predecessor is BodyShapeOperand { Body: { } body })
            {
                // The map carries points from the predecessor body's coordinate system into the
                // array's own.
                var map = new Trsf(body.GetCoordinateSystem(), array.GetCoordinateSystem());
                foreach (var track in tracks)
                    for (int i = 0; i < track.Points.Count; i++)
                        track.Points[i] = track.Points[i].Transformed(map);
            }
            return tracks;
        }

        private static bool TryGetArraySourceBounds(ModifierBase2D array, Shape source,
            out double minX, out double minY, out double maxX, out double maxY)
        {
            // The bounds are copied out even when the lookup fails. Callers test the result and
            // throw on false.
            bool result = ArrayPlacement2D.TryGetSourceBounds(array, source, out var bounds);
            minX = bounds.XMin; minY = bounds.YMin; maxX = bounds.XMax; maxY = bounds.YMax;
            return result;
        }

        private static bool TryGetUnitBounds(ModifierBase2D array, Shape source,
            out double minX, out double minY, out double maxX, out double maxY)
        {
            // Unlike the source bounds, these are the unit's bounds before the residual transform.
            // The ring builder uses them to find the unit centre.
            bool result = ArrayPlacement2D.TryGetUnitBoundsBeforeResidual(array, source, out var bounds);
            minX = bounds.XMin; minY = bounds.YMin; maxX = bounds.XMax; maxY = bounds.YMax;
            return result;
        }

        private static (double X, double Y) TransformUnitPoint(double x, double y,
            IUnitArrayShape unit, double centerX, double centerY)
        {
            // Relative to the bounds centre, points are mirrored, then sheared with the tangents
            // of the skew angles. Both shears use the pre-shear values. Points are then rotated,
            // moved back to the centre plus the unit offset, and finally mapped through
            // UnitAdjustment. With a zero centre, point (1, 0), a rotation of π/2 and an offset of
            // (5, 0), the result before adjustment is (5, 1).
            double sourceX = (unit.UnitMirrorX ? -1 : 1) * (x - centerX);
            double sourceY = (unit.UnitMirrorY ? -1 : 1) * (y - centerY);
            var sheared = (X: sourceX + System.Math.Tan(unit.UnitSkewX) * sourceY,
                           Y: sourceY + System.Math.Tan(unit.UnitSkewY) * sourceX);
            sourceX = sheared.X;
            sourceY = sheared.Y;
            double cos = System.Math.Cos(unit.UnitRotation), sin = System.Math.Sin(unit.UnitRotation);
            return unit.UnitAdjustment.Matrix.TransformPoint(
                cos * sourceX - sin * sourceY + centerX + unit.UnitOffsetX,
                sin * sourceX + cos * sourceY + centerY + unit.UnitOffsetY);
        }

        private static void ApplyUnitAffine(List<LaserTrack> tracks, IUnitArrayShape unit,
            double minX, double minY, double maxX, double maxY)
        {
            // The affine pivots on the centre of the given bounds, and Z passes through untouched.
            double centerX = (minX + maxX) * 0.5;
            double centerY = (minY + maxY) * 0.5;
            foreach (var track in tracks)
            {
                if (track?.Points == null) continue;
                for (int i = 0; i < track.Points.Count; i++)
                {
                    var p = track.Points[i];
                    var (x, y) = TransformUnitPoint(p.X, p.Y, unit, centerX, centerY);
                    track.Points[i] = new Pnt(x, y, p.Z);
                }
            }
        }

        private static void TranslateTracks(List<LaserTrack> tracks, double dx, double dy)
        {
            // Translations below 1e-15 on both axes are skipped as no-ops.
            if (System.Math.Abs(dx) < 1e-15 && System.Math.Abs(dy) < 1e-15) return;
            foreach (var track in tracks)
            {
                if (track?.Points == null) continue;
                for (int i = 0; i < track.Points.Count; i++)
                {
                    var p = track.Points[i];
                    track.Points[i] = new Pnt(p.X + dx, p.Y + dy, p.Z);
                }
            }
        }

        private static void RotateTracks(List<LaserTrack> tracks, double centerX, double centerY,
            double angle)
        {
            // The angle is in radians, and each point is rotated about (centerX, centerY) with Z
            // kept.
            double c = System.Math.Cos(angle), s = System.Math.Sin(angle);
            foreach (var track in tracks)
            {
                if (track?.Points == null) continue;
                for (int i = 0; i < track.Points.Count; i++)
                {
                    var p = track.Points[i];
                    double dx = p.X - centerX, dy = p.Y - centerY;
                    track.Points[i] = new Pnt(centerX + c * dx - s * dy, centerY + s * dx + c * dy, p.Z);
                }
            }
        }

        private static void TransformTracks(List<LaserTrack> tracks, Trsf transform)
        {
            // Applies the full 3D transform in place to every point of every non-null track.
            foreach (var track in tracks)
            {
                if (track?.Points == null) continue;
                for (int i = 0; i < track.Points.Count; i++) track.Points[i] = track.Points[i].Transformed(transform);
            }
        }

        private static IReadOnlyList<LaserTrack> _ApplyDashedOutline(Shape2D shape, LaserTrack track)
        {
            // Only open outline tracks with at least two points are dashed. Fill tracks, points,
            // dots, control records and shapes with dashing off pass through unchanged. A null
            // track yields nothing.
            if (shape == null || !shape.DashedMode || track == null ||
                track.FillStyle != HatchStyle.None ||
                track.IsPointCloud || track.IsDotMode || track.IsDelayOnly || track.IsInputWait ||
                track.IsOutputWrite || track.Points == null || track.Points.Count < 2)
                return track == null ? Array.Empty<LaserTrack>() : new[] { track };

            var points = new Pnt2d[track.Points.Count];
            for (int i = 0; i < track.Points.Count; i++)
                points[i] = new Pnt2d(track.Points[i].X, track.Points[i].Y);

            var dashed = DashedPolyline2DHelper.Apply(shape, new[] { points });
            // If dashing produces no segments, the whole track is dropped.
            if (dashed == null || dashed.Count == 0) return Array.Empty<LaserTrack>();

            // Dashing works in 2D, and every dash takes the Z of the original first point.
            double z = track.Points[0].Z;
            var result = new List<LaserTrack>(dashed.Count);
            foreach (var segment in dashed)
            {
                if (segment == null || segment.Length < 2) continue;
                // Each dash is a deep clone of the original carrying its settings, but always open
                // and with its own points.
                var dashedTrack = track.DeepClone();
                dashedTrack.IsClosed = false;
                dashedTrack.Points = new List<Pnt>(segment.Length);
                foreach (var p in segment) dashedTrack.Points.Add(new Pnt(p.X, p.Y, z));
                // A track that had anchors gets every dash sample as an anchor, and corners are
                // re-derived with 45.0 as the angle argument. A track without anchors has both
                // sets cleared.
                if (track.AnchorIndices != null)
                {
                    // Every dashed sample becomes an anchor; corners are re-derived from direction changes.
                    dashedTrack.AnchorIndices = new HashSet<int>();
                    for (int i = 0; i < dashedTrack.Points.Count; i++)
                        dashedTrack.AnchorIndices.Add(i);
                    dashedTrack.CornerIndices = null;
                    dashedTrack.PromoteDirectionChangingAnchorsToCorners(45.0);
                }
                else
                {
                    dashedTrack.AnchorIndices = null;
                    dashedTrack.CornerIndices = null;
                }
                result.Add(dashedTrack);
            }
            return result;
        }

        private static IReadOnlyList<LaserTrack> _ApplyCompositeDashedOutlineAndTransform(
            Shape2D shape, IReadOnlyList<LaserTrack> tracks, Trsf bodyTransform)
        {
            var result = new List<LaserTrack>();
            if (tracks == null) return result;
            foreach (var track in tracks)
                foreach (var transformed in _ApplyDashedOutline(shape, track))
                {
                    if (transformed?.Points != null)
                        for (int i = 0; i < transformed.Points.Count; i++)
                            transformed.Points[i] = transformed.Points[i].Transformed(bodyTransform);
                    if (transformed != null) result.Add(transformed);
                }
            return result;
        }

        /// <summary>
        /// A null group or null engraving counts as not owning a fill.
        /// </summary>
        private static bool GroupOwnsFill(Group2D group) => group?.Engraving?.HasEnabledFill == true;

        /// <summary>
        /// Returns the enabled linked fill slots in the matching 1/2/3 order used by the auto-fill engine.
        /// </summary>
        private static List<EngravingConfig> GetEnabledFillSlotConfigs(EngravingConfig eng)
        {
            // Slot index 0, 1 or 2 is passed to CreateFillSlotConfig. A slot counts only when it
            // is enabled and its style is not None, and a null engraving gives an empty list.
            var fillSlots = new List<EngravingConfig>(3);
            if (eng == null) return fillSlots;
            if (eng.IsFillEnabled && eng.Style != HatchStyle.None) fillSlots.Add(eng.CreateFillSlotConfig(0));
            if (eng.Slot2Enabled && eng.Slot2Style != HatchStyle.None) fillSlots.Add(eng.CreateFillSlotConfig(1));
            if (eng.Slot3Enabled && eng.Slot3Style != HatchStyle.None) fillSlots.Add(eng.CreateFillSlotConfig(2));
            return fillSlots;
        }

        /// <summary>
        /// With no config or a None style, the track falls back to ParallelNoConnect. A missing
        /// config also gives a start angle of 0, fill before outline, and pen -1.
        /// </summary>
        private static LaserTrack CreateHatchTrack(EngravingConfig? eng, AutoHatchOutputSource? outputSource = null) => new()
        {
            FillStyle = eng == null || eng.Style == HatchStyle.None
                ? HatchStyle.ParallelNoConnect
                : eng.Style,
            AutoHatchOutputSource = outputSource,
            FillAngle = eng?.EffectiveHatchStartAngle ?? 0.0,
            FillBeforeOutline = eng?.FillBeforeOutline ?? true,
            FillPenIndex = eng?.HatchPenNumber ?? -1
        };

        /// <summary>
        /// Returns true when the shape, a group child or an array source (visited once each) has 2.5D engraving enabled.
        /// </summary>
        internal static bool HasEnabled25D(Shape? item, HashSet<Shape> seen)
        {
            // The shared seen set makes each shape count once. A shape reached twice, or through a
            // cycle, returns false on the second visit. The search stops at the first shape with
            // 2.5D enabled, and shapes are added to the caller's set as they are visited.
            if (item == null || !seen.Add(item)) return false;
            if (item is IEngravable { Engraving: { Enable25D: true } }) return true;
            return item switch
            {
                Group2D group => group.Children != null
                    && group.Children.Any(child => HasEnabled25D(child?.Shape, seen)),
                MatrixArrayShape matrix => HasEnabled25D(matrix.SourceShape, seen),
                RingArrayShape ring => HasEnabled25D(ring.SourceShape, seen),
                _ => false
            };
        }
    }
}
