/*
 * Measures the axis-aligned extent of 2D shapes for model replacement, and records that extent on
 * a group as its reference size. `Bounds` first walks every shape reachable through children and
 * predecessors so that each group's structure is validated. It then folds every visible point into
 * one running min/max box, with each child carrying the composed `Affine` of all its ancestors.
 * Straight-line geometry is measured from its polyline vertices. Other shapes are measured from
 * the box of a transformed OCCT BRep of a clone. `CaptureReference` calls `Bounds` once per group
 * and stores only the width and height.
 */
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Shapes;
using static TELVIBEX.Core.Shapes.Boolean2DTool;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction;

internal static class ModelReplacementGeometry
{
    /// <summary>
    /// Records a group's measured width and height, unless both are already positive or the group
    /// has no children. Any measurement failure other than out-of-memory or cancellation is
    /// swallowed, so the group keeps whatever dimensions it had before.
    /// </summary>
    internal static void CaptureReference(Group2D group)
    {
        // Reuse captured dimensions instead of measuring the same group again.
        if (group.ReplacementSourceWidth > 0d &&
            group.ReplacementSourceHeight > 0d)
        {
            return;
        }

        if (group.Children.Count == 0)
        {
            return;
        }

        try
        {
            Bounds(group, out _, out _, out double width, out double height);
            group.CaptureReplacementSourceDimensions(width, height);
        }
        catch (Exception exception) when
            (exception is not OutOfMemoryException and not OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Returns the box as its minimum corner plus a width and height, in the coordinate space of
    /// `source` itself. Only a `Shape2D` is accepted.
    /// </summary>
    internal static void Bounds(Shape source, out double x, out double y,
        out double width, out double height)
    {
        if (source is not Shape2D shape)
        {
            throw new InvalidOperationException(Tr.T("Replace_Source2DOnly"));
        }

        // Depth-first walk over children and predecessors. The reference-equality set visits a
        // shape shared by several parents once and stops on cycles.
        Stack<Shape> pending = new();
        HashSet<Shape> seen = new(ReferenceEqualityComparer.Instance);
        pending.Push(shape);
        while (pending.Count > 0)
        {
            Shape current = pending.Pop();
            if (!seen.Add(current))
            {
                continue;
            }

            if (current is Group2D group)
            {
                // Validation runs on every reachable group before any measurement starts,
                // including groups reached only through a predecessor.
                group.ValidateReplacementGeometryStructure();
                foreach (Group2D.ChildEntry child in group.Children)
                {
                    if (child?.Shape is not null)
                    {
                        pending.Push(child.Shape);
                    }
                }
            }

            if (current.Predecessor is Shape predecessor)
            {
                pending.Push(predecessor);
            }
        }

        // The extremes make the first included point set all four values. If nothing is ever
        // included, width becomes `double.MinValue - double.MaxValue`, which overflows to negative
        // infinity and is rejected by the final check.
        double minX = double.MaxValue;
        double minY = double.MaxValue;
        double maxX = double.MinValue;
        double maxY = double.MinValue;

        // True only when the path's vertices are exactly its geometry. It must have no transient
        // curves, must not be skipped or reversed, and must have fewer than two operands. Baked
        // paths must hold only finite line segments, each starting exactly where the previous one
        // ended. Without baked paths, every compact polyline needs an even count of at least four
        // finite coordinates, that is, at least two points.
        static bool HasCompleteLinearPath(PathCurve path)
        {
            if (path.TransientCurvePaths is not null ||
                path.IsSkipped ||
                path.IsReversed ||
                path.Operands?.Count >= 2)
            {
                return false;
            }

            // Null or empty baked paths are skipped, but the method is true only if at least one
            // segment was actually seen.
            if (path.BakedCurvePaths?.Count > 0)
            {
                bool hasPath = false;
                foreach (SerializedPath serializedPath in path.BakedCurvePaths)
                {
                    IReadOnlyList<SerializedSegment>? segments = serializedPath?.Segments;
                    if (segments is null || segments.Count == 0)
                    {
                        continue;
                    }

                    SerializedSegment? first = null;
                    SerializedSegment? previous = null;
                    foreach (SerializedSegment segment in segments)
                    {
                        if (segment is null ||
                            segment.Type != CurveSegmentType.Line ||
                            !double.IsFinite(segment.StartX) ||
                            !double.IsFinite(segment.StartY) ||
                            !double.IsFinite(segment.EndX) ||
                            !double.IsFinite(segment.EndY))
                        {
                            return false;
                        }

                        if (previous is not null &&
                            (previous.EndX != segment.StartX ||
                             previous.EndY != segment.StartY))
                        {
                            return false;
                        }

                        first ??= segment;
                        previous = segment;
                        hasPath = true;
                    }

                    // A closed baked path must end exactly at the start of its first segment. For
                    // an open path, chaining alone is enough.
                    if (serializedPath!.IsClosed && first is not null &&
                        previous is not null &&
                        (previous.EndX != first.StartX ||
                         previous.EndY != first.StartY))
                    {
                        return false;
                    }
                }
                return hasPath;
            }

            return path.CompactPolylinePaths?.Count > 0 &&
                   path.CompactPolylinePaths.All(static item =>
                       item?.Coordinates is { Length: >= 4 } coordinates &&
                       coordinates.Length % 2 == 0 &&
                       coordinates.All(double.IsFinite));
        }
        static void Include(double px, double py,
            ref double minX, ref double minY, ref double maxX, ref double maxY)
        {
            if (!double.IsFinite(px) || !double.IsFinite(py))
            {
                throw new InvalidOperationException(Tr.T("Replace_InvalidSize"));
            }

            minX = Math.Min(minX, px);
            minY = Math.Min(minY, py);
            maxX = Math.Max(maxX, px);
            maxY = Math.Max(maxY, py);
        }
        // Child transforms are composed onto `transform`, so every point lands in the root shape's
        // space before it widens the shared box.
        static void CollectVisibleBounds(Shape2D shape, Affine transform, ref double minX, ref double minY, ref double maxX, ref double maxY)
        {
            if (!double.IsFinite(transform.A) || !double.IsFinite(transform.B) ||
                !double.IsFinite(transform.C) || !double.IsFinite(transform.D) ||
                !double.IsFinite(transform.X) || !double.IsFinite(transform.Y))
            {
                throw new InvalidOperationException(Tr.T("Replace_InvalidSize"));
            }

            if (shape is Group2D group)
            {
                foreach (Group2D.ChildEntry child in group.Children)
                {
                    if (child?.Shape is null)
                    {
                        continue;
                    }
                    // Builds the child's rotation, skew and mirror matrix, scales its first row by
                    // the group's `ScaleX` and its second row by `ScaleY`, and scales the offset
                    // the same way. For example, with rotation 0, no skew or mirror, `ScaleX` 2,
                    // `ScaleY` 1 and offset (5,5), the result is A=2, B=0, C=0, D=1, X=10, Y=5.
                    double cosAngle = Math.Cos(child.Rotation);
                    double sinAngle = Math.Sin(child.Rotation);
                    double tanSkewX = Math.Tan(child.SkewX);
                    double tanSkewY = Math.Tan(child.SkewY);
                    double mirrorX = child.MirrorX ? -1d : 1d;
                    double mirrorY = child.MirrorY ? -1d : 1d;
                    Affine childTransform = new(
                        group.ScaleX * mirrorX * (cosAngle - sinAngle * tanSkewY),
                        group.ScaleX * mirrorY * (cosAngle * tanSkewX - sinAngle),
                        group.ScaleY * mirrorX * (sinAngle + cosAngle * tanSkewY),
                        group.ScaleY * mirrorY * (sinAngle * tanSkewX + cosAngle),
                        child.OffsetX * group.ScaleX,
                        child.OffsetY * group.ScaleY);
                    CollectVisibleBounds(
                        child.Shape,
                        transform.Then(childTransform),
                        ref minX, ref minY, ref maxX, ref maxY);
                }
                return;
            }

            bool baked = shape is PathCurve path &&
                         HasCompleteLinearPath(path);
            // Polylines and rectangles with all four corner radii zero have display polylines
            // whose vertices are their true extremes.
            bool vertexOnly = shape is PolyLine ||
                (shape is Rectangle rectangle &&
                    rectangle.CornerRadius0 == 0d &&
                    rectangle.CornerRadius1 == 0d &&
                    rectangle.CornerRadius2 == 0d &&
                    rectangle.CornerRadius3 == 0d);
            if (vertexOnly &&
                shape.IsSkipped || shape.IsReversed)
            {
                vertexOnly = false;
            }
            if ((baked || vertexOnly) && shape is IDisplay2DProvider display)
            {
                // Baked paths are sampled with a 1e-07 tolerance. Other vertex-only shapes use
                // their display polylines.
                IReadOnlyList<Pnt2d[]> polylines = baked
                    ? ((PathCurve)shape).GetPathPolylines(1e-07)
                    : display.GetDisplayPolylines();
                bool added = false;
                foreach (Pnt2d[] polyline in polylines)
                {
                    if (polyline is null)
                    {
                        continue;
                    }
                    foreach (Pnt2d p in polyline)
                    {
                        double tx = transform.A * p.X + transform.B * p.Y + transform.X;
                        double ty = transform.C * p.X + transform.D * p.Y + transform.Y;
                        Include(tx, ty,
                            ref minX, ref minY, ref maxX, ref maxY);
                        added = true;
                    }
                }
                // If every polyline was null or empty, no point was added, and the shape falls
                // through to BRep measurement instead of contributing nothing.
                if (added)
                {
                    return;
                }
            }

            // A shape-local clone measured with BRepBndLib.AddOptimal supplies
            // tight bounds for curved primitives.
            Shape2D clone = (Shape2D)ExistingGeometryClone.Create(shape, out _);
            // The clone's whole graph is adjusted before its BRep is built: dashed display is
            // turned off, and replacement-source engraving execution is cleared on each engravable
            // part.
            Stack<Shape> cloneStack = new();
            HashSet<Shape> cloneSeen = new(
                ReferenceEqualityComparer.Instance);
            cloneStack.Push(clone);
            while (cloneStack.Count > 0)
            {
                Shape currentCloneShape = cloneStack.Pop();
                if (!cloneSeen.Add(currentCloneShape))
                {
                    continue;
                }
                // Measure the clone without its dashed display mode.
                if (currentCloneShape is Shape2D clonedShape2D)
                {
                    clonedShape2D.DashedMode = false;
                }
                if (currentCloneShape is IEngravable clonedEngravable &&
                    clonedEngravable.Engraving is EngravingConfig clonedEngraving)
                {
                    clonedEngraving.ClearReplacementSourceExecution(true, 0);
                }
                if (currentCloneShape is Group2D clonedGroup)
                {
                    foreach (Group2D.ChildEntry childEntry in
                        clonedGroup.Children)
                    {
                        if (childEntry?.Shape is not null)
                        {
                            cloneStack.Push(childEntry.Shape);
                        }
                    }
                }
                if (currentCloneShape.Predecessor is Shape predecessorShape)
                {
                    cloneStack.Push(predecessorShape);
                }
            }
            TopoDS_Shape? brep = clone.GetBRep();
            try
            {
                TopoDS_Shape? transformed = clone.GetTransformedBRep();
                try
                {
                    if (brep is null || brep.IsNull())
                    {
                        throw new InvalidOperationException(
                            Tr.T("Replace_InvalidSize"));
                    }
                    using gp_GTrsf rawAdmin = new();
                    // `gp_GTrsf` indices are 1-based. Rows 1 and 2 take the linear part, and
                    // column 4 holds the translation. Building a general transform lets skew and
                    // non-uniform scale survive, which a plain rigid transform could not express.
                    rawAdmin.SetValue(1, 1, transform.A);
                    rawAdmin.SetValue(1, 2, transform.B);
                    rawAdmin.SetValue(2, 1, transform.C);
                    rawAdmin.SetValue(2, 2, transform.D);
                    rawAdmin.SetValue(1, 4, transform.X);
                    rawAdmin.SetValue(2, 4, transform.Y);
                    using BRepBuilderAPI_GTransform gTransform = new(
                        brep, rawAdmin, true);
                    if (!gTransform.IsDone())
                    {
                        throw new InvalidOperationException(
                            Tr.T("Replace_InvalidSize"));
                    }

                    using TopoDS_Shape gTransformed = gTransform.Shape();
                    using Bnd_Box box = new();
                    // Neither triangulation nor shape tolerances are used. `SetGap(0)` then
                    // removes any enlargement, so the corners are the geometry's own extent.
                    BRepBndLib.AddOptimal(
                        gTransformed, box,
                        false,
                        false);
                    box.SetGap(0.0);
                    if (box.IsVoid())
                    {
                        throw new InvalidOperationException(
                            Tr.T("Replace_InvalidSize"));
                    }
                    // Only the two box corners are folded in. The BRep was already moved into root
                    // space, so no further transform is applied here.
                    Pnt min = box.CornerMin();
                    Pnt max = box.CornerMax();
                    Include(min.X, min.Y,
                        ref minX, ref minY, ref maxX, ref maxY);
                    Include(max.X, max.Y,
                        ref minX, ref minY, ref maxX, ref maxY);
                }
                finally
                {
                    // Each native shape is disposed in its own `finally`, so it is released even
                    // when measurement throws.
                    transformed?.Dispose();
                }
            }
            finally
            {
                brep?.Dispose();
            }
        }

        // The identity affine makes the root shape's own coordinates the output space.
        CollectVisibleBounds(shape, new Affine(1, 0, 0, 1, 0, 0),
            ref minX, ref minY, ref maxX, ref maxY);

        x = minX;
        y = minY;
        width = maxX - minX;
        height = maxY - minY;
        if (!double.IsFinite(width) || !double.IsFinite(height) ||
            width < 0 || height < 0)
        {
            throw new InvalidOperationException(Tr.T("Replace_InvalidSize"));
        }
    }

    /// <summary>
    /// Point mapping is x' = A·x + B·y + X and y' = C·x + D·y + Y.
    /// </summary>
    private readonly record struct Affine(
        double A, double B, double C, double D, double X, double Y)
    {
        /// <summary>
        /// Returns the mapping that applies `next` first and then this one. For example, this =
        /// translate (10,0) and next = translate (2,3) give the translation (12,3).
        /// </summary>
        internal Affine Then(Affine next) => new(
            A * next.A + B * next.C,
            A * next.B + B * next.D,
            C * next.A + D * next.C,
            C * next.B + D * next.D,
            A * next.X + B * next.Y + X,
            C * next.X + D * next.Y + Y);
    }
}
