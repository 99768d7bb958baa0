/*
 * Maps flat 2D pattern coordinates onto a single OCCT face and back, and finds where and at what
 * scale a pattern fits on that face. SurfaceFaceChart builds the chart in its constructor: it
 * picks an interior seed point and builds a right/up/normal frame there. For Wrap it then
 * tabulates arc lengths along the parameter directions; for Projection it aligns a plane to the
 * boundary's principal axis. TryMap sends chart coordinates to 3D points, TryInverse maps back and
 * confirms by mapping forward again, and Fit probes the chart bounds with TryMap to size a
 * pattern. SurfaceMappingOptions holds the persisted settings and checks their ranges.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Diagnostics.CodeAnalysis;
using Clipper2Lib;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Occt;
using TELVIBEX.Occt.Helper;
using C2D = Clipper2Lib.ClipperD;
using TELVIBEX.Core.Shapes;

namespace TELVIBEX.Core.Auxiliary
{
    /// <summary>
    /// Thrown by the chart for an unsupported mode, a degenerate face or a pattern that finds no
    /// room; since it derives from InvalidOperationException, handlers for that type also catch it.
    /// </summary>
    public sealed class SurfaceMappingException : InvalidOperationException
    {
        public SurfaceMappingException(string message) : base(message)
        {
        }
        /// <summary>
        /// Init-only and internal, so it can be set only in an object initializer inside this
        /// assembly; otherwise it is false.
        /// </summary>
        internal bool IsTransient { get; init; }
    }

    /// <summary>
    /// 用于将平面图案贴到三维面的参数坐标系。Wrap 以沿 UV 方向的弧长对
    /// 面域编码；Projection 使用面上局部平面的坐标。
    /// </summary>
    public sealed class SurfaceFaceChart : IDisposable
    {
        private readonly TopoDS_Face _face;
        private readonly BRepAdaptor_Surface _surface;
        private readonly IntCurvesFace_ShapeIntersector _intersection;
        private readonly SurfaceFaceClassifier? _classifier;
        private readonly SurfaceMappingMode _mode;
        /// <summary>
        /// Cumulative arc lengths at 129 evenly spaced parameters (128 segments). Index 0 stays 0
        /// from array initialisation, and the last entry is the total length that serves as the
        /// chart extent. The tables are filled only in Wrap mode.
        /// </summary>
        private readonly double[] _uLengths = new double[129];
        private readonly double[] _vLengths = new double[129];
        /// <summary>
        /// _range is at least 1 and four times the face's bounding-box diagonal, so a ray spanning
        /// ±_range from the chart plane crosses every part of the face.
        /// </summary>
        private readonly double _u0, _u1, _v0, _v1, _range;
        private readonly Pnt _origin;
        private readonly Dir _right, _up, _normal;

        public (double xMin, double yMin, double xMax, double yMax) Bounds { get; }
        public double Range => _range;
        public Dir Normal => _normal;
        public Dir Up => _up;

        /// <summary>
        /// Builds a text fingerprint from surface type, edge count, area, centroid and bounding-box
        /// corners. Each number is fixed to six decimals in the invariant culture, so the string
        /// does not depend on the current locale.
        /// </summary>
        public static string Signature(TopoDS_Face face)
        {
            using GProp_GProps props = new();
            BRepGProp.SurfaceProperties(face, props);
            using Bnd_Box bounds = new();
            BRepBndLib.AddOptimal(face, bounds, false, false);
            Pnt min = bounds.CornerMin(), max = bounds.CornerMax(), center = props.CentreOfMass();
            using BRepAdaptor_Surface surface = new(face);
            return surface.GetSurfaceType() + ":" + face.Edges().Count + ":" + string.Join(",",
                new[] { props.Mass(), center.X, center.Y, center.Z, min.X, min.Y, min.Z, max.X, max.Y, max.Z }
                    .Select(v => v.ToString("F6", CultureInfo.InvariantCulture)));
        }

        public SurfaceFaceChart(TopoDS_Face face, SurfaceMappingMode mode)
        {
            if (mode is not SurfaceMappingMode.Projection and not SurfaceMappingMode.Wrap)
                throw new SurfaceMappingException("选面贴图请选择投影或包覆。");
            _mode = mode;
            // The chart holds its own face handle, with the identity location composed in, and
            // releases it in Dispose.
            _face = face.Moved(new TopLoc_Location(Trsf.Identity)).ToFace();
            _surface = new BRepAdaptor_Surface(_face);
            // Takes the largest of 1e-6, the face tolerance and every edge tolerance;
            // DefaultIfEmpty(0) keeps Max from throwing on a face with no edges.
            double surfaceTolerance = Math.Max(1e-6, Math.Max(BRep_Tool.Tolerance(_face),
                _face.Edges().Select(BRep_Tool.Tolerance).DefaultIfEmpty(0).Max()));
            _intersection = new();
            // Loaded tight first because the seed search below calls TryUv before the classifier
            // exists, so TryUv falls back to this ray intersector.
            _intersection.Load(_face, 1e-6);
            try
            {
                BRepTools.UVBounds(_face, ref _u0, ref _u1, ref _v0, ref _v1);
                // Rejects infinite parameter ranges and spans of 1e-12 or less, which would make
                // the arc-length tables and the seed grid degenerate.
                if (new[] { _u0, _u1, _v0, _v1 }.Any(v => !double.IsFinite(v)) || _u1 - _u0 <= 1e-12 || _v1 - _v0 <= 1e-12)
                    throw new SurfaceMappingException("所选面没有有限的有效面域。");

                using Bnd_Box bounds = new();
                BRepBndLib.AddOptimal(_face, bounds, false, false);
                Pnt min = bounds.CornerMin(), max = bounds.CornerMax();
                _range = Math.Max(1d, min.Distance(max) * 4d);
                double u = (_u0 + _u1) / 2, v = (_v0 + _v1) / 2;
                bool found = false;
                // Searches outward from the parameter centre in square rings on a grid of 1/18 of
                // each span, testing only each ring's outer cells. Ring 1 tests the 8 neighbours,
                // and ring 8 reaches 8/18 of the span, so every candidate stays inside the UV
                // bounds. The first point TryUv accepts becomes the frame origin.
                for (int ring = 0; ring <= 8 && !found; ring++)
                    for (int i = -ring; i <= ring && !found; i++)
                        for (int j = -ring; j <= ring && !found; j++)
                        {
                            if (ring > 0 && Math.Abs(i) != ring && Math.Abs(j) != ring) continue;
                            double cu = (_u0 + _u1) / 2 + i * (_u1 - _u0) / 18;
                            double cv = (_v0 + _v1) / 2 + j * (_v1 - _v0) / 18;
                            if (!TryUv(cu, cv, out _)) continue;
                            u = cu;
                            v = cv;
                            found = true;
                        }
                if (!found) throw new SurfaceMappingException("所选面没有可用的内部区域。");
                Pnt origin = default;
                Vec uTangent = default, vTangent = default;
                // right is the u tangent and normal is u tangent × v tangent, flipped when the
                // passed face is REVERSED. up is normal × right, which gives a right-handed
                // orthonormal frame.
                _surface.D1(u, v, ref origin, ref uTangent, ref vTangent);
                _origin = origin;
                _right = new Dir(uTangent);
                _normal = new Dir(uTangent.Crossed(vTangent));
                if (face.Orientation() == TopAbs_Orientation.REVERSED) _normal = _normal.Reversed();
                _up = new Dir(_normal.ToVec().Crossed(_right.ToVec()));

                // Chart x is distance along the seed's v iso-line and chart y is distance along
                // its u iso-line.
                if (mode == SurfaceMappingMode.Wrap)
                {
                    Measure(true, v, _uLengths);
                    Measure(false, u, _vLengths);
                    Bounds = (0, 0, _uLengths[^1], _vLengths[^1]);
                }
                else
                {
                    // Bounds come from boundary samples; an empty boundary makes Average throw,
                    // which the catch turns into disposal and rethrow.
                    var points = BoundaryPoints(_face).ToArray();
                    var projected = points.Select(p => (xd: Dot(new Vec(_origin, p), _right), yd: Dot(new Vec(_origin, p), _up))).ToArray();
                    // Deterministic PCA aligns the in-plane axes with the boundary's principal direction.
                    double cx = projected.Average(p => p.xd), cy = projected.Average(p => p.yd);
                    double a = projected.Sum(p => (p.xd - cx) * (p.xd - cx));
                    double b = projected.Sum(p => (p.yd - cy) * (p.yd - cy));
                    double ab = projected.Sum(p => (p.xd - cx) * (p.yd - cy));
                    // Half the atan2 of the covariance terms is the major-axis angle. Example:
                    // samples spread only along up give a = 0, ab = 0, b > 0, so atan2(0, −b) = π
                    // and angle = π/2, which turns right onto the old up.
                    double angle = 0.5 * Math.Atan2(2 * ab, a - b);
                    var oldRight = _right;
                    var oldUp = _up;
                    // Rotates right within the plane by angle; up is then rebuilt as normal ×
                    // right so the frame stays orthonormal.
                    _right = new Dir(oldRight.X * Math.Cos(angle) + oldUp.X * Math.Sin(angle),
                        oldRight.Y * Math.Cos(angle) + oldUp.Y * Math.Sin(angle),
                        oldRight.Z * Math.Cos(angle) + oldUp.Z * Math.Sin(angle));
                    _up = new Dir(_normal.ToVec().Crossed(_right.ToVec()));
                    var planar = points.Select(p => (x: Dot(new Vec(_origin, p), _right), y: Dot(new Vec(_origin, p), _up))).ToArray();
                    Bounds = (planar.Min(p => p.x), planar.Min(p => p.y), planar.Max(p => p.x), planar.Max(p => p.y));
                }
                // Widens the intersector to the face and edge tolerances only after the seed
                // search, so later rays still hit faces whose geometry is looser than 1e-6.
                if (surfaceTolerance > 1e-6) _intersection.Load(_face, surfaceTolerance);
                // Created last, so TryUv used only ray tests during construction; from here on,
                // interior points pass without casting a ray.
                _classifier = new SurfaceFaceClassifier(_face);
            }
            catch
            {
                // Releases the native objects already created, because a constructor that throws
                // never hands back an instance to dispose.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Yields 33 evenly spaced samples, ends included, on each non-degenerated edge. Each curve
        /// adaptor is disposed when the iterator moves on to the next edge.
        /// </summary>
        private static IEnumerable<Pnt> BoundaryPoints(TopoDS_Face face)
        {
            foreach (var edge in face.Edges())
            {
                if (BRep_Tool.Degenerated(edge)) continue;
                using var curve = new BRepAdaptor_Curve(edge);
                for (int i = 0; i <= 32; i++)
                    yield return curve.Value(curve.FirstParameter() + (curve.LastParameter() - curve.FirstParameter()) * i / 32.0);
            }
        }

        /// <summary>
        /// Walks 128 equal parameter steps along one iso-line and stores the running chord sum, so
        /// lengths[i] approximates the arc length up to step i; this relies on lengths[0] already
        /// being 0. A total that is not finite or is at most 1e-9 means the face has collapsed in
        /// that direction.
        /// </summary>
        private void Measure(bool alongU, double fixedParameter, double[] lengths)
        {
            Pnt previous = alongU ? _surface.Value(_u0, fixedParameter) : _surface.Value(fixedParameter, _v0);
            for (int i = 1; i < lengths.Length; i++)
            {
                double t = (double)i / (lengths.Length - 1);
                Pnt current = alongU ? _surface.Value(_u0 + (_u1 - _u0) * t, fixedParameter)
                    : _surface.Value(fixedParameter, _v0 + (_v1 - _v0) * t);
                lengths[i] = lengths[i - 1] + previous.Distance(current);
                previous = current;
            }
            if (!double.IsFinite(lengths[^1]) || lengths[^1] <= 1e-9)
                throw new SurfaceMappingException("所选面在一个方向上已退化。");
        }

        /// <summary>
        /// Inverts an arc-length table: it finds the segment holding distance, skips zero-length
        /// segments forward and interpolates inside it. Example: a distance halfway between
        /// lengths[9] and lengths[10] gives index 10 and t = 9.5 / 128, so the result is first +
        /// (last − first) × t.
        /// </summary>
        private static double Parameter(double distance, double[] lengths, double first, double last)
        {
            int index = Array.BinarySearch(lengths, distance);
            if (index < 0) index = ~index;
            // BinarySearch returns the complement of the insertion point when there is no exact
            // match; clamping to at least 1 keeps index − 1 valid, so distance 0 falls in the
            // first segment.
            index = Math.Clamp(index, 1, lengths.Length - 1);
            while (index < lengths.Length - 1 && lengths[index] - lengths[index - 1] <= 1e-12) index++;
            double span = lengths[index] - lengths[index - 1];
            double t = (index - 1 + (span > 1e-12 ? (distance - lengths[index - 1]) / span : 0)) / (lengths.Length - 1);
            return first + (last - first) * t;
        }

        /// <summary>
        /// Places parameter on the 128-segment scale and interpolates between neighbouring entries;
        /// the midpoint parameter gives scaled = 64 and returns lengths[64]. The fraction is not
        /// clamped, so parameters outside the range extrapolate from the end segments.
        /// </summary>
        private static double DistanceAt(double parameter, double[] lengths, double first, double last)
        {
            double scaled = (parameter - first) / (last - first) * (lengths.Length - 1);
            int i = Math.Clamp((int)scaled, 0, lengths.Length - 2);
            return lengths[i] + (lengths[i + 1] - lengths[i]) * (scaled - i);
        }

        /// <summary>
        /// Converts surface parameters to wrap chart coordinates.
        /// </summary>
        public Pnt2d ParametersToChart(double u, double v)
        {
            // Only Wrap charts have the tables; the results are clamped to the bounds because
            // DistanceAt can extrapolate.
            if (_mode != SurfaceMappingMode.Wrap)
                throw new InvalidOperationException("Native parameters require a wrap chart.");
            return new(
                Math.Clamp(DistanceAt(u, _uLengths, _u0, _u1), 0, _uLengths[^1]),
                Math.Clamp(DistanceAt(v, _vLengths, _v0, _v1), 0, _vLengths[^1]));
        }

        /// <summary>
        /// Accepts (u, v) only inside the UV bounds (with 1e-9 slack), at a non-singular point, and
        /// inside the trimmed face. The classifier decides that last test when it exists; otherwise
        /// the code needs a face hit within 2e-5 of the surface point. On success point is the
        /// surface point itself.
        /// </summary>
        private bool TryUv(double u, double v, out Pnt point)
        {
            point = default;
            if (u < _u0 - 1e-9 || u > _u1 + 1e-9 || v < _v0 - 1e-9 || v > _v1 + 1e-9) return false;
            Pnt p = default;
            Vec du = default, dv = default;
            _surface.D1(u, v, ref p, ref du, ref dv);
            Vec normal = du.Crossed(dv);
            // A near-zero cross product has no usable normal, so no ray direction can be built.
            if (normal.SquareMagnitude() < 1e-20) return false;
            if (_classifier?.IsInterior(u, v) == true)
            {
                point = p;
                return true;
            }
            // The ray starts 0.01 above p and runs 0.02 back, covering p from both sides, so the
            // sign of the uncorrected du × dv does not matter.
            var ray = new Dir(normal);
            using gp_Lin line = new(p.Translated(ray.ToVec(0.01)), ray.Reversed());
            _intersection.Perform(line, 0, 0.02);
            if (!_intersection.IsDone()) return false;
            for (int i = 1; i <= _intersection.NbPnt(); i++)
            {
                if (_intersection.Pnt(i).Distance(p) >= 0.00002) continue;
                point = p;
                return true;
            }
            return false;
        }

        /// <summary>
        /// In Wrap mode, x and y are arc lengths turned into parameters through the tables. In
        /// Projection mode, the plane point is shot along −normal from _range above to _range
        /// below, and the hit nearest the plane point wins, so a face that folds over itself maps
        /// to its nearest sheet.
        /// </summary>
        public bool TryMap(double x, double y, out Pnt point)
        {
            point = default;
            if (!double.IsFinite(x) || !double.IsFinite(y)) return false;
            if (_mode == SurfaceMappingMode.Wrap)
            {
                // Overshoots of up to 1e-9 are clamped rather than rejected, which absorbs
                // rounding at the chart edges.
                if (x < -1e-9 || y < -1e-9 || x > _uLengths[^1] + 1e-9 || y > _vLengths[^1] + 1e-9) return false;
                x = Math.Clamp(x, 0, _uLengths[^1]);
                y = Math.Clamp(y, 0, _vLengths[^1]);
                return TryUv(Parameter(x, _uLengths, _u0, _u1), Parameter(y, _vLengths, _v0, _v1), out point);
            }
            Pnt origin = _origin.Translated(_right.ToVec(x) + _up.ToVec(y));
            using gp_Lin ray = new(origin.Translated(_normal.ToVec(_range)), _normal.Reversed());
            _intersection.Perform(ray, 0, 2 * _range);
            if (!_intersection.IsDone() || _intersection.NbPnt() == 0) return false;
            double best = double.PositiveInfinity;
            for (int i = 1; i <= _intersection.NbPnt(); i++)
            {
                Pnt candidate = _intersection.Pnt(i);
                double distance = candidate.Distance(origin);
                if (distance < best) { best = distance; point = candidate; }
            }
            return true;
        }

        /// <summary>
        /// Conservative reverse placement test.
        /// </summary>
        public bool TryInverse(Pnt point, out double x, out double y, double tolerance = 0.003)
        {
            x = y = 0;
            if (_mode == SurfaceMappingMode.Projection)
            {
                var relative = new Vec(_origin, point);
                x = Dot(relative, _right);
                y = Dot(relative, _up);
                return TryMap(x, y, out Pnt mapped) && mapped.Distance(point) < tolerance;
            }
            using Geom_Surface surface = BRep_Tool.Surface(_face);
            using GeomAPI_ProjectPointOnSurf projection = new(point, surface, _u0, _u1, _v0, _v1, 1e-7);
            if (projection.NbPoints() == 0 || projection.LowerDistance() > tolerance) return false;
            double u = 0, v = 0;
            projection.LowerDistanceParameters(ref u, ref v);
            x = DistanceAt(u, _uLengths, _u0, _u1);
            y = DistanceAt(v, _vLengths, _v0, _v1);
            return TryMap(x, y, out Pnt mapped2) && mapped2.Distance(point) < tolerance;
        }

        /// <summary>
        /// Finds the chart centre and scale at which a width × height pattern, rotated by
        /// rotationDegrees, lies wholly on the face. It tries 25 seeds at 10%, 30%, … 90% of the
        /// bounds, runs a 15-step bisection on scale for each, and keeps the largest passing scale.
        /// The stored scale is 97% of that.
        /// </summary>
        public SurfaceFaceLayout Fit(SubshapeReference reference,
            double sourceX, double sourceY, double width, double height,
            double rotationDegrees = 0, System.Threading.CancellationToken cancellationToken = default,
            IProgress<string>? progress = null)
        {
            if (width < 1e-9 && height < 1e-9) throw new SurfaceMappingException("图案没有可适配的尺寸。");
            double rotation = rotationDegrees * Math.PI / 180;
            double co = Math.Cos(rotation), si = Math.Sin(rotation);
            // A scale passes only if all 81 points of a 9 × 9 grid over the scaled, rotated
            // pattern map onto the face; at scale 0 every point collapses onto the centre, so that
            // call just tests the seed.
            bool Fits(double cx, double cy, double scale)
            {
                for (int st = 0; st <= 8; st++)
                    for (int j = 0; j <= 8; j++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        double ox = (st / 8.0 - 0.5) * width * scale, oy = (j / 8.0 - 0.5) * height * scale;
                        if (!TryMap(cx + co * ox - si * oy, cy + si * ox + co * oy, out _)) return false;
                    }
                return true;
            }
            // rw and rh are the axis-aligned extents of the rotated unit pattern. Example: width
            // 10 and height 4 at 90° give rw = 4 and rh = 10, so maxScale = min(chart width / 4,
            // chart height / 10).
            double rw = Math.Abs(co) * width + Math.Abs(si) * height;
            double rh = Math.Abs(si) * width + Math.Abs(co) * height;
            double maxScale = Math.Min(rw > 1e-9 ? (Bounds.xMax - Bounds.xMin) / rw : double.PositiveInfinity,
                rh > 1e-9 ? (Bounds.yMax - Bounds.yMin) / rh : double.PositiveInfinity);
            double bestScale = 0, bestX = 0, bestY = 0;
            for (int i = 0; i < 5; i++)
            {
                for (int j = 0; j < 5; j++)
                {
                    double seedX = Bounds.xMin + (Bounds.xMax - Bounds.xMin) * (0.1 + i * 0.2);
                    double seedY = Bounds.yMin + (Bounds.yMax - Bounds.yMin) * (0.1 + j * 0.2);
                    // Seeds off the face are skipped without a progress report, so the reported
                    // count can jump.
                    if (!Fits(seedX, seedY, 0)) continue;
                    double low = 0, high = maxScale;
                    // After 15 halvings, low is within maxScale / 32768 of the pass/fail boundary
                    // that the bisection converges on.
                    for (int k = 0; k < 15; k++)
                    {
                        double mid = (low + high) / 2;
                        if (Fits(seedX, seedY, mid)) low = mid; else high = mid;
                    }
                    // The comparison is strict, so among equal scales the earliest seed is kept.
                    if (low > bestScale) { bestScale = low; bestX = seedX; bestY = seedY; }
                    progress?.Report($"{i * 5 + j + 1} / 25");
                }
            }
            if (bestScale <= 1e-9) throw new SurfaceMappingException("该面没有容纳图案的连续区域，请换面或调整图案。");
            return new SurfaceFaceLayout
            {
                Face = reference, GeometrySignature = Signature(_face), SourceCenterX = sourceX, SourceCenterY = sourceY,
                ChartCenterX = bestX, ChartCenterY = bestY, Scale = bestScale * 0.97
            };
        }

        private static double Dot(Vec a, Dir b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        /// <summary>
        /// Null-conditional because the constructor's catch can call this before _classifier is
        /// assigned; objects are released in reverse order of creation.
        /// </summary>
        public void Dispose()
        {
            _classifier?.Dispose();
            _intersection?.Dispose();
            _surface?.Dispose();
            _face?.Dispose();
        }
    }

    /// <summary>
    /// Persisted face-mapping settings.
    /// </summary>
    [SerializeType]
    public sealed class SurfaceMappingOptions
    {
        [SerializeMember] public SurfaceMappingMode Mode { get; set; }
        [SerializeMember] public SurfaceMappingAxis Axis { get; set; }
        [SerializeMember] public double RadiusMm { get; set; }
        [SerializeMember] public double OffsetU { get; set; }
        [SerializeMember] public double OffsetV { get; set; }
        [SerializeMember] public double RotationDegrees { get; set; }
        [SerializeMember] public double LayoutOriginX { get; set; }
        [SerializeMember] public double LayoutOriginY { get; set; }
        /// <summary>
        /// A shallow copy is a full copy here, because every property is an enum or a double.
        /// </summary>
        public SurfaceMappingOptions Clone() => (SurfaceMappingOptions)MemberwiseClone();
        /// <summary>
        /// double.Equals treats NaN as equal to NaN, which keeps Equals consistent with
        /// GetHashCode.
        /// </summary>
        public override bool Equals(object? obj) => obj is SurfaceMappingOptions o
            && Mode == o.Mode && Axis == o.Axis && RadiusMm.Equals(o.RadiusMm) && OffsetU.Equals(o.OffsetU)
            && OffsetV.Equals(o.OffsetV) && RotationDegrees.Equals(o.RotationDegrees) && LayoutOriginX.Equals(o.LayoutOriginX) && LayoutOriginY.Equals(o.LayoutOriginY);
        public override int GetHashCode() => System.HashCode.Combine(Mode, Axis, RadiusMm, OffsetU, OffsetV, RotationDegrees, LayoutOriginX, LayoutOriginY);
        /// <summary>
        /// Requires both enums to hold defined values, RadiusMm in [0, 1e6], offsets within ±1e6
        /// and rotation within ±36000 degrees. Layout origins need only be finite, and anything
        /// else throws ArgumentException.
        /// </summary>
        public void Validate()
        {
            if (!Enum.IsDefined(Mode) || !Enum.IsDefined(Axis) || !double.IsFinite(RadiusMm) || RadiusMm < 0 || RadiusMm > 1e6
                || !double.IsFinite(OffsetU) || !double.IsFinite(OffsetV) || !double.IsFinite(RotationDegrees)
                || !double.IsFinite(LayoutOriginX) || !double.IsFinite(LayoutOriginY)
                || Math.Abs(OffsetU) > 1e6 || Math.Abs(OffsetV) > 1e6 || Math.Abs(RotationDegrees) > 36000)
                throw new ArgumentException("贴图参数无效，请检查半径、偏移和旋转角度。");
        }
    }
}
