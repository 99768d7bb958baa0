/*
 * Decides whether a line segment lies strictly inside the region bounded by a set of closed
 * contours. The constructor keeps only the paths whose segments chain end to start within
 * Tolerance, including the wrap from the last segment to the first. On its first call, Includes
 * turns those contours into planar wires, face classifiers and bounding boxes through
 * PrepareRings. It then tests the line's start point by even-odd parity and finally requires a
 * positive gap between the line and every nearby contour. Dispose releases the native objects that
 * PrepareRings built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static TELVIBEX.Core.Shapes.Boolean2DTool;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction
{
    internal sealed class ClosedFigureShortLineScope : IDisposable
    {
        /// <summary>
        /// One tolerance serves the endpoint chaining check, the line box enlargement, the
        /// classifier and the minimum clearance.
        /// </summary>
        private const double Tolerance = 1e-7;

        private readonly HashSet<CurvePath> _contours;

        internal ClosedFigureShortLineScope(IReadOnlyList<CurvePath> paths)
        {
            _contours = paths.Where(IsClosedContour).ToHashSet();
        }

        private static bool IsClosedContour(CurvePath path)
        {
            // Open paths, null paths and empty segment lists are rejected. Starting previous at
            // the last segment makes the first comparison check the gap that closes the loop.
            if (path?.IsClosed != true || path.Segments is not { Count: > 0 } segments)
                return false;
            var previous = segments[segments.Count - 1];
            foreach (var segment in segments)
            {
                // A null segment or an endpoint gap above Tolerance fails the contour; the negated
                // <= also fails a NaN distance.
                if (segment == null
                    || previous == null
                    || !(previous.EndPoint.Distance(segment.StartPoint) <= Tolerance))
                {
                    return false;
                }
                previous = segment;
            }
            return true;
        }

        internal bool Includes(CurvePath path, LineSegment line)
        {
            // When the path that owns the line is itself a kept closed contour, the line counts as
            // included without any geometry test.
            if (_contours.Contains(path))
                return true;
            if (_contours.Count == 0)
                return false;

            PrepareRings();
            var start = new Pnt(line.StartPoint.X, line.StartPoint.Y, 0.0);
            var end = new Pnt(line.EndPoint.X, line.EndPoint.Y, 0.0);
            using var lineBox = new Bnd_Box();
            lineBox.Add(start);
            lineBox.Add(end);
            // A contour whose box misses this enlarged line box cannot contain the start point, so
            // both loops below skip it.
            lineBox.Enlarge(Tolerance);

            // 起点须位于奇数层闭合轮廓内部；落在轮廓上或无法判定时不属于该范围。
            var insideHole = false;
            foreach (var ring in _rings)
            {
                if (ring.Box.IsOut(lineBox))
                    continue;
                // Parity example: a start point inside an outer ring and one ring nested in it
                // toggles twice and ends false, while a point inside only the outer ring ends
                // true. An ON or undetermined result ends the test at once.
                switch (ring.Intersector.ClassifyUVPoint(line.StartPoint))
                {
                    case TopAbs_State.TopAbs_IN:
                        insideHole = !insideHole;
                        break;
                    case TopAbs_State.TopAbs_OUT:
                        break;
                    default:
                        return false;
                }
            }

            if (!insideHole)
                return false;

            // 短线本身不得触及任何闭合轮廓。
            var lineLength = start.Distance(end);
            // A line no longer than Tolerance cannot form an edge, so its start point is tested as
            // a vertex instead.
            using var edgeMaker = lineLength > Tolerance ? new BRepBuilderAPI_MakeEdge(start, end) : null;
            using var vertexMaker = edgeMaker == null ? new BRepBuilderAPI_MakeVertex(start) : null;
            if (edgeMaker != null && !edgeMaker.IsDone())
                return false;

            using TopoDS_Shape lineShape = edgeMaker == null ? vertexMaker.Vertex() : edgeMaker.Edge();
            // In the vertex case the required clearance grows by the line length, which keeps the
            // unchecked end point, at most that far from the start, clear of the contour as well.
            var distanceTolerance = Tolerance + (edgeMaker == null ? lineLength : 0.0);
            foreach (var ring in _rings)
            {
                if (ring.Box.IsOut(lineBox))
                    continue;
                using var probe = new BRepExtrema_DistShapeShape(lineShape, ring.Wire);
                // A failed distance computation counts as touching, and the clearance must
                // strictly exceed the tolerance.
                if (!probe.IsDone() || !(probe.Value() > distanceTolerance))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Filled once, on first need. Each entry owns a wire, the classifier built from the face
        /// that wire bounds, and the wire's box.
        /// </summary>
        private readonly List<(TopoDS_Wire Wire, IntCurvesFace_Intersector Intersector, Bnd_Box Box)> _rings = new();
        private bool _prepared;

        private void PrepareRings()
        {
            if (_prepared)
                return;

            foreach (var contour in _contours)
            {
                // The fast conversion is tried first, and the full conversion is the fallback.
                var wire = contour.ToWireFast() ?? contour.ToWire();
                Bnd_Box box = null;
                IntCurvesFace_Intersector intersector = null;
                try
                {
                    if (wire == null || wire.IsNull())
                        throw new CurveCleanupInputException("CleanupGeometry");
                    // The face lies on the XOY plane, which matches the z = 0 points that Includes
                    // builds.
                    using var maker = new BRepBuilderAPI_MakeFace(Pln.XOY, wire, true);
                    if (!maker.IsDone())
                        throw new CurveCleanupInputException("CleanupGeometry");

                    using var face = maker.Face();
                    intersector = new IntCurvesFace_Intersector(face, Tolerance);
                    box = new Bnd_Box();
                    BRepBndLib.AddOptimal(wire, box, false, false);
                    _rings.Add((wire, intersector, box));
                }
                catch
                {
                    // The native objects made for this contour are released before rethrowing;
                    // rings already added stay in the list for Dispose.
                    box?.Dispose();
                    intersector?.Dispose();
                    wire?.Dispose();
                    throw;
                }
            }

            // The flag is set only after every contour has been converted.
            _prepared = true;
        }

        public void Dispose()
        {
            // Each ring releases its box, classifier and wire.
            foreach (var ring in _rings)
            {
                ring.Box.Dispose();
                ring.Intersector.Dispose();
                ring.Wire.Dispose();
            }
        }
    }
}
