/*
 * Drapes flat XY artwork onto the upper half of a horizontal cylinder by keeping each point's X
 * and Y and raising its Z to the cylinder surface above that spot. Build measures the artwork and
 * fixes the cylinder's centre, axis length and axis height, then checks that the artwork fits
 * within the radius. ProjectGeometry and ValidateGeometry walk the shape tree. Straight lines that
 * cross the axis at right angles become exact arcs, and other edges are sampled and adaptively
 * refined into polylines within a deflection. Both walks report edge counts through the
 * thread-local ProjectionWorkProgress scope, with a per-instance counter that BeginProgress
 * resets.
 */
using System;
using System.Collections.Generic;
using TELVIBEX.Occt;

namespace TELVIBEX.Core
{
    sealed internal class CylinderProjection
    {
        internal const double DefaultDeflection = 0.005;
        const double PlanarTolerance = 0.000001d;
        const double HatchQuantizationTolerance = 0.0002d;
        const int MaxDepth = 32;

        /// <summary>
        /// _cos and _sin rotate world offsets into (u across the axis, v along it), and
        /// _centreX/_centreY are the artwork's bounding-box centre shifted by the model offsets,
        /// which is the point the axis passes through.
        /// </summary>
        readonly double _radius, _cos, _sin, _centreX, _centreY, _axisZ, _rotation, _offsetX, _offsetY, _workHeight;
        readonly bool _useAlignment;
        readonly TELVIBEX.Core.Shapes.EngravingZAlign _alignment;
        /// <summary>
        /// Counts edges finished in the current walk; BeginProgress zeroes it and every sampled
        /// edge or exact arc advances it by one, so one projection instance should not run two
        /// walks at once.
        /// </summary>
        int _ProgressDone;
        internal double Width
        {
            get;
        }
        internal double Height
        {
            get;
        }
        internal double AxisLength
        {
            get;
        }
        internal Pnt Centre
        {
            get;
        }
        internal bool IsEmpty
        {
            get;
        }

        /// <summary>
        /// ValidateModel runs first, so every cached field below comes from a finite model with a
        /// positive radius and a known alignment.
        /// </summary>
        CylinderProjection(TELVIBEX.Core.Shapes.CylinderModel model, double width, double height, Pnt centre, bool empty)
        {
            ValidateModel(model);
            Width = width;
            Height = height;
            Centre = centre;
            IsEmpty = empty;
            _radius = model.Radius;
            _rotation = model.Rotation;
            _offsetX = model.CenterX;
            _offsetY = model.CenterY;
            _workHeight = model.WorkHeight;
            _useAlignment = model.UseZAlignment;
            _alignment = model.ZAlignment;
            var radians = _rotation * Math.PI / 180d;
            _cos = Math.Cos(radians);
            _sin = Math.Sin(radians);
            _centreX = centre.X + _offsetX;
            _centreY = centre.Y + _offsetY;
            AxisLength = GetAxisLength(width, height, _rotation, _offsetX, _offsetY);
            // Shifts the axis from the work height by one radius: Above raises it by r, Below
            // lowers it so the crest sits at the work height (r = 10, work height 5 gives axis -5
            // and crest 5), and Center leaves it there.
            var offset = _useAlignment ? _alignment switch
            {
                TELVIBEX.Core.Shapes.EngravingZAlign.Above => _radius,
                TELVIBEX.Core.Shapes.EngravingZAlign.Center => 0d,
                TELVIBEX.Core.Shapes.EngravingZAlign.Below => -_radius,
                _ => throw new InvalidOperationException("Unknown cylinder Z alignment.")
            } : 0d;
            _axisZ = _workHeight + offset;
            if (!double.IsFinite(_axisZ) || !double.IsFinite(_centreX) || !double.IsFinite(_centreY)) throw new InvalidOperationException("Cylinder placement is not finite.");
        }

        internal static CylinderProjection Build(TELVIBEX.Core.Shapes.CylinderModel model, TopoDS_Shape planarDrawing)
        {
            if (planarDrawing == null || planarDrawing.IsNull()) throw new InvalidOperationException("Cylinder artwork could not be built.");
            using var bounds = new Bnd_Box();
            // SetGap(0) drops the box's default enlargement so width, height and the flatness
            // check use tight extents.
            BRepBndLib.AddOptimal(planarDrawing, bounds, false, false);
            bounds.SetGap(0d);
            // Artwork with no geometry still yields a projection, flagged IsEmpty with zero size
            // at the origin, instead of throwing.
            if (bounds.IsVoid()) return new CylinderProjection(model, 0d, 0d, Pnt.Origin, true);
            double xMin = 0d, yMin = 0d, zMin = 0d, xMax = 0d, yMax = 0d, zMax = 0d;
            bounds.Get(ref xMin, ref yMin, ref zMin, ref xMax, ref yMax, ref zMax);
            if (!double.IsFinite(xMin) || !double.IsFinite(yMin) || !double.IsFinite(zMin) || !double.IsFinite(xMax) || !double.IsFinite(yMax) || !double.IsFinite(zMax)) throw new InvalidOperationException("Cylinder artwork bounds are not finite.");
            // Input must be flat at Z = 0; anything already lifted onto a cylinder has nonzero Z
            // and is rejected here.
            if (Math.Abs(zMin) > PlanarTolerance || Math.Abs(zMax) > PlanarTolerance)
                throw new InvalidOperationException("Cylinder artwork must lie in its local XY plane; already projected children cannot be projected again.");
            var projection = new CylinderProjection(model, xMax - xMin, yMax - yMin, new Pnt(xMin + (xMax - xMin) / 2d, yMin + (yMax - yMin) / 2d, 0d), false);
            projection.ValidateRadialDomain(planarDrawing);
            return projection;
        }

        /// <summary>
        /// Moves the drawing so the axis point is at the origin and then rotates it by minus the
        /// rotation, which turns world X into the across-axis coordinate u; the largest |u| of the
        /// moved bounds is the radius the artwork needs.
        /// </summary>
        void ValidateRadialDomain(TopoDS_Shape drawing)
        {
            var recentre = new Trsf();
            recentre.SetTranslation(new Vec(-_centreX, -_centreY, 0d));
            var align = new Trsf();
            align.SetRotation(gp.OZ, -_rotation * Math.PI / 180d);
            using var location = new TopLoc_Location(align.Multiplied(recentre));
            using var world = drawing.Moved(location);
            using var bounds = new Bnd_Box { };
            BRepBndLib.AddOptimal(world, bounds, false, false);
            bounds.SetGap(0d);
            if (bounds.IsVoid()) return;
            double xMin = 0d, yMin = 0d, zMin = 0d, xMax = 0d, yMax = 0d, zMax = 0d;
            bounds.Get(ref xMin, ref yMin, ref zMin, ref xMax, ref yMax, ref zMax);
            var required = Math.Max(Math.Abs(xMin), Math.Abs(xMax));
            // The tolerance is at least 0.0002 mm and grows with size only for large parts: r = 50
            // gives 5e-6, so 0.0002 applies; a 5000 mm cylinder gives 0.0005.
            var tolerance = Math.Max(HatchQuantizationTolerance, 1e-7d * Math.Max(1d, Math.Max(_radius, AxisLength)));
            if (!double.IsFinite(required) || required > _radius + tolerance)
                throw new CylinderProjectionValidationException($"Artwork requires cylinder radius {required:R} mm; configured radius is {_radius:R} mm.", _radius, required);
        }

        // Cylinder model validation

        internal static void ValidateModel(TELVIBEX.Core.Shapes.CylinderModel model)
        {
            if (model == null || !double.IsFinite(model.Radius) || model.Radius <= 0d || !double.IsFinite(model.Rotation) || !double.IsFinite(model.CenterX) || !double.IsFinite(model.CenterY) || !double.IsFinite(model.WorkHeight))
                throw new InvalidOperationException("Cylinder radius and placement must be finite, with a positive radius.");
            if (model.UseZAlignment && model.ZAlignment is not (TELVIBEX.Core.Shapes.EngravingZAlign.Above or TELVIBEX.Core.Shapes.EngravingZAlign.Center or TELVIBEX.Core.Shapes.EngravingZAlign.Below))
                throw new InvalidOperationException("Unknown cylinder Z alignment.");
        }

        // Cylinder model queries

        internal static double GetAxisLength(double width, double height, double rotation, double offsetX = 0d, double offsetY = 0d)
        {
            if (!double.IsFinite(width) || !double.IsFinite(height) || !double.IsFinite(rotation)) throw new InvalidOperationException("Cylinder dimensions are not finite.");
            var radians = rotation * Math.PI / 180d;
            // The artwork's extent along the axis direction (-sin, cos) is |sin|·width +
            // |cos|·height, and twice the offset along the axis is added so the artwork still fits
            // in ±length/2 around the shifted centre. Rotation 0 with 40 × 20 artwork and no
            // offset gives 20; rotation 90 gives 40.
            var length = Math.Abs(Math.Sin(radians)) * Math.Abs(width) + Math.Abs(Math.Cos(radians)) * Math.Abs(height) + 2d * Math.Abs(-Math.Sin(radians) * offsetX + Math.Cos(radians) * offsetY);
            if (!double.IsFinite(length)) throw new InvalidOperationException("Cylinder length is not finite.");
            // A floor of 0.001 keeps the along-axis bound in ProjectPoint above zero for
            // degenerate artwork.
            return Math.Max(length, 0.001d);
        }

        /// <summary>
        /// Compares with exact equality against the values this instance cached, so any change at
        /// all to a model field makes it report false.
        /// </summary>
        internal bool Matches(TELVIBEX.Core.Shapes.CylinderModel model)
            => model != null && model.Radius == _radius && model.Rotation == _rotation && model.CenterX == _offsetX && model.CenterY == _offsetY && model.WorkHeight == _workHeight && model.UseZAlignment == _useAlignment && model.ZAlignment == _alignment;

        // Projection core

        internal Pnt ProjectPoint(Pnt source)
        {
            if (!Finite(source) || Math.Abs(source.Z) > PlanarTolerance) throw new InvalidOperationException("Cylinder artwork must contain finite points in its local XY plane.");
            var x = source.X - _centreX;
            var y = source.Y - _centreY;
            // u is the signed distance across the axis and v the distance along it, both measured
            // from the shifted centre.
            var u = _cos * x + _sin * y;
            var v = -_sin * x + _cos * y;
            var tolerance = Math.Max(HatchQuantizationTolerance, 1e-7d * Math.Max(1d, Math.Max(_radius, AxisLength)));
            // Points may overshoot the radius or half the axis length by the tolerance; past that
            // the artwork does not fit and projection fails.
            if (!double.IsFinite(u) || !double.IsFinite(v) || Math.Abs(u) > _radius + tolerance || Math.Abs(v) > AxisLength / 2d + tolerance) throw new InvalidOperationException("Artwork lies outside the cylinder projection surface.");
            // Clamping to 1 lands slight radius overshoots on the axis height instead of producing
            // NaN.
            var unit = Math.Min(1d, Math.Abs(u) / _radius);
            // The factored (1 - unit)(1 + unit) equals 1 - unit² with less cancellation near the
            // rim. For r = 10 and u = 6, unit is 0.6, the root is 0.8, and Z is the axis height
            // plus 8.
            var z = _axisZ + _radius * Math.Sqrt(Math.Max(0d, (1d - unit) * (1d + unit)));
            if (!double.IsFinite(z)) throw new InvalidOperationException("Cylinder projection produced a nonfinite point.");
            return new Pnt(source.X, source.Y, z);
        }

        internal List<Pnt> ProjectPolyline(IReadOnlyList<Pnt> source, double deflection = DefaultDeflection) => ProjectPolyline(source, out _, deflection);

        internal List<Pnt> ProjectPolyline(IReadOnlyList<Pnt> source, out int[] sourceIndices, double deflection = DefaultDeflection)
        {
            ArgumentNullException.ThrowIfNull(source);
            // Entry i receives the index in the result of source point i's projection; entry 0
            // keeps its default 0 because the first projected point is always added first.
            sourceIndices = new int[source.Count];
            ValidateDeflection(deflection);
            var result = new List<Pnt>();
            if (source.Count == 0) return result;
            Add(result, ProjectPoint(source[0]));
            for (int i = 1; i < source.Count; i++)
            {
                var start = source[i - 1];
                var end = source[i];
                var projectedStart = ProjectPoint(start);
                var projectedEnd = ProjectPoint(end);
                // Refine appends only the end of each accepted piece, so the start added earlier
                // is not duplicated and the segment's projected end is the last element
                // afterwards.
                Refine(t => Lerp(start, end, t), 0d, 1d, projectedStart, projectedEnd, deflection, 0, result);
                sourceIndices[i] = result.Count - 1;
            }
            return result;
        }

        internal TopoDS_Shape ProjectGeometry(TopoDS_Shape source, double deflection = DefaultDeflection)
        {
            ValidateDeflection(deflection);
            // Progress totals are counted before the walk so Advance can report against them.
            BeginProgress(source, ProjectionWorkProgress.Phase.Projecting);
            return ProjectNode(source, deflection);
        }

        internal void ValidateGeometry(TopoDS_Shape source, double deflection = DefaultDeflection)
        {
            ValidateDeflection(deflection);
            BeginProgress(source, ProjectionWorkProgress.Phase.Validating);
            ValidateNode(source, deflection);
        }

        void ValidateNode(TopoDS_Shape source, double deflection)
        {
            if (source == null || source.IsNull()) throw new InvalidOperationException("Cylinder artwork contains an invalid shape.");
            switch (source.ShapeType())
            {
                case TopAbs_ShapeEnum.TopAbs_VERTEX:
                    // A vertex is checked only by projecting it, which throws if it lies off the
                    // plane or outside the surface.
                    using (var vertex = source.ToVertex()) ProjectPoint(BRep_Tool.Pnt(vertex)); break;
                case TopAbs_ShapeEnum.TopAbs_EDGE:
                    using (var edge = source.ToEdge()) SampleEdge(edge, deflection); break;
                case TopAbs_ShapeEnum.TopAbs_COMPOUND:
                case TopAbs_ShapeEnum.TopAbs_FACE:
                case TopAbs_ShapeEnum.TopAbs_WIRE:
                    // Faces and wires are only walked for their edges and vertices; no surface is
                    // projected.
                    using (var children = new TopoDS_Iterator(source)) while (children.More()) { using var child = children.Value(); ValidateNode(child, deflection); children.Next(); }
                    break;
                default: throw new InvalidOperationException("Cylinder artwork contains unsupported solid geometry.");
            }
        }

        /// <summary>
        /// Returns a new shape the caller owns; faces and wires come back as compounds of their
        /// projected children, so face and wire structure is not kept.
        /// </summary>
        TopoDS_Shape ProjectNode(TopoDS_Shape source, double deflection)
        {
            if (source == null || source.IsNull()) throw new InvalidOperationException("Cylinder artwork contains an invalid shape.");
            switch (source.ShapeType())
            {
                case TopAbs_ShapeEnum.TopAbs_VERTEX:
                    using (var vertex = source.ToVertex())
                    using (var maker = new BRepBuilderAPI_MakeVertex(ProjectPoint(BRep_Tool.Pnt(vertex)))) return maker.Vertex();

                case TopAbs_ShapeEnum.TopAbs_EDGE:
                    using (var edge = source.ToEdge()) return ProjectEdge(edge, deflection);

                case TopAbs_ShapeEnum.TopAbs_COMPOUND:
                case TopAbs_ShapeEnum.TopAbs_FACE:
                case TopAbs_ShapeEnum.TopAbs_WIRE:
                    using (var builder = new BRep_Builder())
                    {
                        var compound = new TopoDS_Compound { };
                        builder.MakeCompound(compound);
                        try
                        {
                            using var children = new TopoDS_Iterator(source);
                            while (children.More())
                            {
                                using var child = children.Value();
                                using var projectedChild = ProjectNode(child, deflection);
                                // Each projected child is added to the compound and its own
                                // wrapper is disposed at the end of the loop pass.
                                builder.Add(compound, projectedChild);
                                children.Next();
                            }
                            return compound;
                        }
                        catch { compound.Dispose(); throw; }
                    }

                default: throw new InvalidOperationException("Cylinder artwork contains unsupported solid geometry.");
            }
        }

        /// <summary>
        /// Handles straight edges that keep one along-axis position: their projection is a
        /// cross-section of the cylinder, which is built as an exact arc rather than sampled.
        /// Returning false sends the edge to sampling instead.
        /// </summary>
        bool TryProjectSectionLine(TopoDS_Edge edge, out TopoDS_Shape result)
        {
            result = null;
            using var curve = new BRepAdaptor_Curve(edge);
            if (curve.GetCurveType() != GeomAbs_CurveType.GeomAbs_Line) return false;
            var start = curve.FirstParameter();
            var end = curve.LastParameter();
            if (!double.IsFinite(start) || !double.IsFinite(end)) return false;
            if (edge.Orientation() == TopAbs_Orientation.TopAbs_REVERSED) (start, end) = (end, start);
            var startPoint = curve.Value(start);
            var endPoint = curve.Value(end);
            // lineHeight is the along-axis coordinate v of the start; the end must match it within
            // 1e-10 for the line to run straight across the axis.
            var lineHeight = -_sin * (startPoint.X - _centreX) + _cos * (startPoint.Y - _centreY);
            if (Math.Abs((-_sin * (endPoint.X - _centreX) + _cos * (endPoint.Y - _centreY)) - lineHeight) > 1e-10d) return false;
            if (startPoint.Distance(endPoint) < 1e-8d) return false;
            // Both ends are projected only to throw if they lie outside the surface; the points
            // themselves are not kept.
            ProjectPoint(startPoint); ProjectPoint(endPoint);
            var startAcross = _cos * (startPoint.X - _centreX) + _sin * (startPoint.Y - _centreY);
            var endAcross = _cos * (endPoint.X - _centreX) + _sin * (endPoint.Y - _centreY);
            // Ends inside the tolerance band but past the exact radius fall back to sampling,
            // where ProjectPoint clamps them.
            if (Math.Abs(startAcross) > _radius || Math.Abs(endAcross) > _radius) return false;
            // On the circle defined below, angle φ maps to u = r·cos φ and Z = axis + r·sin φ, so
            // acos of u/r picks the point on the upper half that ProjectPoint would give.
            var startAngle = Math.Acos(Math.Clamp(startAcross / _radius, -1d, 1d));
            var endAngle = Math.Acos(Math.Clamp(endAcross / _radius, -1d, 1d));
            if (Math.Abs(endAngle - startAngle) < 1e-12d) return false;
            // The circle sits on the axis at v = lineHeight; its normal runs along the negative
            // axis direction and its X direction is the across-axis unit vector, which makes the
            // circle's Y direction point straight up.
            var ax = new Ax2(new Pnt(_centreX - _sin * lineHeight, _centreY + _cos * lineHeight, _axisZ), new Dir(_sin, -_cos, 0d), new Dir(_cos, _sin, 0d));
            using var circle = new gp_Circ(ax, _radius);
            using var arc = new BRepBuilderAPI_MakeEdge(circle, Math.Min(startAngle, endAngle), Math.Max(startAngle, endAngle));
            if (!arc.IsDone()) throw new InvalidOperationException("Cylinder projected arc could not be built.");
            using var oriented = arc.Edge();
            // Acos decreases as u increases, so the arc, built from the smaller angle to the
            // larger, is reversed to follow the source direction. For r = 10 and u from -6 to 6
            // the angles run from about 2.21 down to 0.93, so the edge is reversed.
            if (endAngle < startAngle) oriented.Reverse();
            using var wire = new BRepBuilderAPI_MakeWire(oriented);
            if (!wire.IsDone()) throw new InvalidOperationException("Cylinder projected arc wire could not be built.");
            result = wire.Wire();
            ProjectionWorkProgress.Advance(++_ProgressDone);
            return true;
        }

        TopoDS_Shape ProjectEdge(TopoDS_Edge edge, double deflection)
        {
            if (TryProjectSectionLine(edge, out var line)) return line;
            var sampled = SampleEdge(edge, deflection);
            var start = sampled[0];
            using var polygon = new BRepBuilderAPI_MakePolygon();
            polygon.Add(start);
            var previous = start; var kept = 1;
            for (int i = 1; i < sampled.Count; i++)
            {
                // Consecutive points closer than 1e-9 are dropped so the polygon gets no
                // zero-length segments.
                if (previous.Distance(sampled[i]) > 1e-9d) { polygon.Add(sampled[i]); previous = sampled[i]; kept++; }
            }
            // If every sample collapsed to one spot, the edge is returned as a single vertex
            // rather than a wire.
            if (kept == 1) { using var vertex = new BRepBuilderAPI_MakeVertex(start); return vertex.Vertex(); }
            if (!polygon.IsDone()) throw new InvalidOperationException("Cylinder projected curve could not be built.");
            return polygon.Wire();
        }
        void BeginProgress(TopoDS_Shape source, ProjectionWorkProgress.Phase phase)
        {
            // Edge counting walks the whole shape, so it is skipped when no progress callback is
            // installed.
            if (!ProjectionWorkProgress.Active) return;
            var total = 0;
            using (var children = new TopExp_Explorer(source, TopAbs_ShapeEnum.TopAbs_EDGE))
            {
                while (children.More()) { total++; children.Next(); }
            }
            _ProgressDone = 0;
            ProjectionWorkProgress.Report(phase, 0, total);
        }
        List<Pnt> SampleEdge(TopoDS_Edge edge, double deflection)
        {
            using var curve = new BRepAdaptor_Curve(edge);
            var start = curve.FirstParameter();
            var end = curve.LastParameter();
            if (!double.IsFinite(start) || !double.IsFinite(end)) throw new InvalidOperationException("Cylinder artwork has invalid curve parameters.");
            // Swapping the parameter range for reversed edges makes the samples follow the edge's
            // own orientation.
            if (edge.Orientation() == TopAbs_Orientation.TopAbs_REVERSED) (start, end) = (end, start);
            var result = new List<Pnt>();
            var previousSource = start;
            var previousPoint = ProjectPoint(curve.Value(start));
            Add(result, previousPoint);
            // A straight line starts as one span and curves as eight, which gives Refine seed
            // points spread along a curve before bisection.
            int spans = curve.GetCurveType() == GeomAbs_CurveType.GeomAbs_Line ? 1 : 8;
            for (int i = 1; i <= spans; i++)
            {
                var nextSource = start + (end - start) * i / spans;
                var nextPoint = ProjectPoint(curve.Value(nextSource));
                Refine(curve.Value, previousSource, nextSource, previousPoint, nextPoint, deflection, 0, result);
                previousSource = nextSource;
                previousPoint = nextPoint;
            }
            ProjectionWorkProgress.Advance(++_ProgressDone);
            return result;
        }

        /// <summary>
        /// Checks the projected source points at the quarter, half and three-quarter marks of [a,
        /// b] against the straight 3D chord from p0 to p1. If all three lie within the deflection,
        /// only p1 is appended; otherwise the interval is halved and the left half is done before
        /// the right, so points stay in order.
        /// </summary>
        void Refine(Func<double, Pnt> source, double a, double b, Pnt p0, Pnt p1, double deflection, int depth, List<Pnt> result)
        {
            var middle = a + (b - a) / 2d;
            var q = ProjectPoint(source(middle));
            var q0 = ProjectPoint(source(a + (b - a) / 4d));
            var q1 = ProjectPoint(source(a + (b - a) * 3d / 4d));
            if (q.Distance(Lerp(p0, p1, .5d)) <= deflection && q0.Distance(Lerp(p0, p1, .25d)) <= deflection && q1.Distance(Lerp(p0, p1, .75d)) <= deflection)
            {
                Add(result, p1);
                return;
            }
            // The walk fails after 32 halvings, or once the midpoint no longer differs from an end
            // in floating point, rather than recursing without limit.
            if (depth >= MaxDepth || middle == a || middle == b) throw new InvalidOperationException("Cylinder projection cannot meet the requested curve accuracy.");
            Refine(source, a, middle, p0, q, deflection, depth + 1, result);
            Refine(source, middle, b, q, p1, deflection, depth + 1, result);
        }

        static void Add(List<Pnt> points, Pnt point) => points.Add(point);
        static Pnt Lerp(Pnt a, Pnt b, double t) => new Pnt(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t);
        static bool Finite(Pnt p) => double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z);
        /// <summary>
        /// The deflection must be a finite positive distance; zero, negative or NaN values throw
        /// before any work starts.
        /// </summary>
        static void ValidateDeflection(double value) { if (!double.IsFinite(value) || value <= 0d) throw new ArgumentOutOfRangeException(nameof(value)); }
    }

    /// <summary>
    /// Carries the configured radius and the radius the artwork needed so callers can show a
    /// size-specific message.
    /// </summary>
    sealed internal class CylinderProjectionValidationException : InvalidOperationException
    {
        internal double? Radius
        {
            get;
        }
        internal double? RequiredRadius
        {
            get;
        }
        internal CylinderProjectionValidationException(string message, double? radius = null, double? requiredRadius = null, Exception innerException = null) : base(message, innerException) { Radius = radius; RequiredRadius = requiredRadius; }
        /// <summary>
        /// The needed radius is rounded up to hundredths so the suggested value is always large
        /// enough: 12.341 becomes 12.35. Without a finite needed radius, the generic failure text
        /// is used.
        /// </summary>
        internal string UserMessage => RequiredRadius is double required && double.IsFinite(required)
            ? string.Format(System.Globalization.CultureInfo.CurrentCulture, Resources.Localization.Tr.T("Obj3D_CylinderRadiusTooSmall"), Radius?.ToString("0.####", System.Globalization.CultureInfo.CurrentCulture), (Math.Ceiling(required * 100d) / 100d).ToString("0.00", System.Globalization.CultureInfo.CurrentCulture))
            : Resources.Localization.Tr.T("Obj3D_CylinderProjectionFailed");
    }

    /// <summary>
    /// Immutable feedback emitted by long-running projection work.
    /// </summary>
    internal static class ProjectionWorkProgress
    {
        internal enum Phase { Preparing, Copying, Restoring, Building, Validating, Applying, Projecting, UpdatingView, Complete }
        internal sealed record Value(Phase Stage, int Done = 0, int Total = 0);

        /// <summary>
        /// Both fields are per thread, so a callback installed on one thread never sees work done
        /// on another.
        /// </summary>
        [ThreadStatic] static Action<Value> _Report;
        [ThreadStatic] static Value _Latest;

        internal static bool Active => _Report != null;

        /// <summary>
        /// Begin installs the callback, reports Preparing at once, and returns a scope whose
        /// disposal restores the previous callback and latest value, so scopes can nest.
        /// </summary>
        internal static IDisposable Begin(Action<Value> report)
        {
            var before = _Report;
            var latest = _Latest;
            _Report = report;
            Report(Phase.Preparing);
            return new Scope(() => { _Report = before; _Latest = latest; });
        }

        internal static void Report(Phase phase, int done = 0, int total = 0)
        {
            if (_Report == null) return;
            _Latest = new Value(phase, done, total);
            // Exceptions thrown by the callback are traced as warnings and swallowed, so feedback
            // failures never abort projection work.
            try { _Report(_Latest); } catch (Exception exception) { System.Diagnostics.Trace.TraceWarning("Projection feedback: {0}", exception); }
        }

        internal static void Advance(int done)
        {
            // Reports are throttled to every 128th step and to the final step, reusing the stage
            // and total from the last report.
            if (_Report != null && _Latest is { } state && (done % 128 == 0 || done == state.Total))
                Report(state.Stage, done, state.Total);
        }

        sealed class Scope(Action end) : IDisposable
        {
            Action _End = end;
            /// <summary>
            /// Clearing the action before calling it makes a second Dispose do nothing.
            /// </summary>
            public void Dispose() { var end = _End; _End = null; end?.Invoke(); }
        }
    }
}
