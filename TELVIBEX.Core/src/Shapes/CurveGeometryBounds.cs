/*
 * Computes the 2D bounds of curve paths after a linear map made of two scale factors and two shear
 * terms, and applies primitive size changes to a shape as one edit transaction. TryPaths wraps
 * TryPathsCore so that a native SEHException becomes a false result with empty bounds. Lines and
 * compact polylines add their mapped points, Bezier segments go through TryCubic, arcs add their
 * endpoints and angular extremes, and any other segment must rebuild as a B-spline whose poles are
 * mapped and then boxed. PrimitiveSurfaceResize builds a trial clone with the new sizes, checks
 * that its face count matches, and bundles a SizePart with the surface binding parts and an
 * optional placement edit into one ObjectEditTransaction.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Runtime.InteropServices; using TELVIBEX.Occt;
namespace TELVIBEX.Core.Shapes;
internal readonly record struct PreparedCurveGeometry(PreparedObjectEditPart Part, DisplayBounds2D BeforeBounds, DisplayBounds2D AfterBounds);
internal static class CurveGeometryBounds {
    internal static bool TryPaths(IReadOnlyList<Boolean2DTool.SerializedPath> baked, IReadOnlyList<CompactPolylinePath> compact, double sx, double sy, double shearX, double shearY, out DisplayBounds2D bounds) {
        try { return TryPathsCore(baked, compact, sx, sy, shearX, shearY, out bounds); }
        catch (SEHException) {
            bounds = DisplayBounds2D.Empty;
            return false;
        }
    }
    private static bool TryPathsCore(IReadOnlyList<Boolean2DTool.SerializedPath> baked, IReadOnlyList<CompactPolylinePath> compact, double sx, double sy, double shearX, double shearY, out DisplayBounds2D bounds) {
        // Maps a point as x' = sx*ci + shearX*co and y' = shearY*ci + sy*co, with z at zero; for
        // example sx=2, shearX=1 sends (1,3) to x'=5.
        Pnt Map(double ci, double co) => new(sx * ci + shearX * co, shearY * ci + sy * co, 0);
        bounds = DisplayBounds2D.Empty;
        // Rejects non-finite coefficients before any point is added, so bounds stay Empty.
        if (!double.IsFinite(sx) || !double.IsFinite(sy) || !double.IsFinite(shearX) || !double.IsFinite(shearY)) return false;
        // With no baked paths, compact coordinates are read as flat x,y pairs; a trailing odd
        // value is ignored because the loop needs i+1 < Length.
        if (baked is not { Count: > 0 }) {
            foreach (var path in compact ?? Array.Empty<CompactPolylinePath>()) {
                var c = path?.Coordinates; if (c is null) continue;
                for (int i = 0; i + 1 < c.Length; i += 2) if (!Add(Map(c[i], c[i + 1]), ref bounds)) return false;
            }
            return bounds.IsValid;
        }
        foreach (var path in baked)
        foreach (var segment in path?.Segments ?? Enumerable.Empty<Boolean2DTool.SerializedSegment>()) {
            if (segment is null) continue;
            var a = Map(segment.StartX, segment.StartY); var b = Map(segment.EndX, segment.EndY);
            if (segment.Type == Boolean2DTool.CurveSegmentType.Line) {
                // A linear map keeps a line straight, so its two mapped endpoints bound it.
                if (!Add(a, ref bounds) || !Add(b, ref bounds)) return false;
                continue;
            }
            // Mapping Bezier control points gives the control points of the mapped curve, so the
            // bounds are computed on already-mapped points.
            if (segment.Type is Boolean2DTool.CurveSegmentType.Bezier3 or Boolean2DTool.CurveSegmentType.Bezier2) {
                var c1 = Map(segment.CP1X, segment.CP1Y); var c2 = Map(segment.CP2X, segment.CP2Y);
                // Raises a quadratic to an equivalent cubic with c1 = a/3 + 2p1/3 and c2 = b/3 +
                // 2p1/3; for a=(0,0), p1=(3,0), b=(6,0) this gives c1=(2,0) and c2=(4,0).
                if (segment.Type == Boolean2DTool.CurveSegmentType.Bezier2) { var p1 = c1; c1 = new(a.X / 3 + p1.X * 2 / 3, a.Y / 3 + p1.Y * 2 / 3, 0); c2 = new(b.X / 3 + p1.X * 2 / 3, b.Y / 3 + p1.Y * 2 / 3, 0); }
                if (!TryCubic(a, new[] { new BezierSegment(c1, c2, b) }, out var curveBounds)) return false;
                bounds = bounds.Union(curveBounds); continue;
            }
            if (segment.Type == Boolean2DTool.CurveSegmentType.Arc) {
                // The OCCT arc curve supplies only the parameter range; points are evaluated here
                // from the center and radius, and the curve is disposed by the using.
                using var arc = new Boolean2DTool.ArcSegment(new Pnt2d(segment.CenterX, segment.CenterY), segment.Radius, segment.StartAngle, segment.EndAngle, segment.IsCounterClockwise).MakeCurve();
                if (arc is null) return false; var f = arc.FirstParameter(); var l = arc.LastParameter(); if (!double.IsFinite(f) || !double.IsFinite(l) || l < f) return false;
                // Clockwise arcs evaluate the circle at the negated angle, so At turns parameter u
                // into an angle of sign*u.
                double sign = segment.IsCounterClockwise ? 1 : -1;
                Pnt At(double u) => Map(segment.CenterX + segment.Radius * Math.Cos(sign * u), segment.CenterY + segment.Radius * Math.Sin(sign * u));
                if (!Add(At(f), ref bounds) || !Add(At(l), ref bounds)) return false;
                // The mapped x is extreme where sx*sin θ = shearX*cos θ, which gives θ =
                // atan2(shearX, sx) and the angle half a turn from it; the mapped y is extreme at
                // atan2(sy, shearY) and its opposite.
                foreach (double r in new[] { Math.Atan2(shearX, sx), Math.Atan2(shearX, sx) + Math.PI, Math.Atan2(sy, shearY), Math.Atan2(sy, shearY) + Math.PI }) {
                    // Shifts the candidate by whole turns to the smallest value not below f, and
                    // adds it only if it is not past l; for f=1 and u=-1.571 the shift is one
                    // turn, giving u=4.712.
                    double u = sign * r; u += 2 * Math.PI * Math.Ceiling((f - u) / (2 * Math.PI)); if (u >= f && u <= l && !Add(At(u), ref bounds)) return false;
                }
                continue;
            }
            // Any other segment type is turned back into a tool segment, and the round trip must
            // give exactly one path holding one segment.
            var original = Boolean2DTool.DeserializePaths(new() { new() { Segments = new() { segment } } });
            if (original.Count != 1 || original[0].Segments.Count != 1) return false;
            using var generic = original[0].Segments[0].MakeCurve(); if (generic is not Geom2d_BSplineCurve curve) return false;
            // A linear map of the poles gives the mapped B-spline. Pole indices start at 1, and
            // SetPole changes the curve object made just above.
            for (int i = 1; i <= curve.NbPoles(); i++) { var p = curve.Pole(i); var m = Map(p.X, p.Y); if (!Finite(m)) return false; curve.SetPole(i, new Pnt2d(m.X, m.Y)); }
            using var box = new Bnd_Box2d(); BndLib_Add2dCurve.AddOptimal(curve, curve.FirstParameter(), curve.LastParameter(), 0, box);
            // SetGap(0) drops any enlargement of the box before its corners are read and added.
            if (box.IsVoid()) return false; box.SetGap(0); double minX = 0, minY = 0, maxX = 0, maxY = 0; box.Get(ref minX, ref minY, ref maxX, ref maxY);
            if (!Add(new Pnt(minX, minY, 0), ref bounds) || !Add(new Pnt(maxX, maxY, 0), ref bounds)) return false;
        }
        return bounds.IsValid;
    }
    /// <summary>
    /// Bounds a chain of cubic segments from their start point, endpoints and interior extrema,
    /// with an optional map applied to each point. A null segment or a non-finite control point
    /// makes the result false, but the remaining segments are still processed.
    /// </summary>
    internal static bool TryCubic(Pnt start, IEnumerable<BezierSegment> segments, out DisplayBounds2D bounds, Func<Pnt, Pnt>? map = null) {
        var result = DisplayBounds2D.Empty; bool valid = true;
        void Add(Pnt point) { if (!double.IsFinite(point.X) || !double.IsFinite(point.Y)) { valid = false; return; } result = result.Union(new(point.X, point.Y, point.X, point.Y)); }
        Pnt Map(Pnt point) => map is null ? point : map(point);
        Add(Map(start));
        foreach (var segment in segments ?? Array.Empty<BezierSegment>()) {
            if (segment is null) { valid = false; continue; }
            var p0 = Map(start); var p1 = Map(segment.ControlPoint1); var p2 = Map(segment.ControlPoint2); var p3 = Map(segment.EndPoint);
            if (!Finite(p1) || !Finite(p2)) { valid = false; continue; }
            Add(p3);
            foreach (double t in Roots(p0.X, p1.X, p2.X, p3.X)) Add(Evaluate(p0, p1, p2, p3, t));
            foreach (double t in Roots(p0.Y, p1.Y, p2.Y, p3.Y)) Add(Evaluate(p0, p1, p2, p3, t));
            // The next segment starts from the unmapped end point, because Map is applied again at
            // the top of the loop.
            start = segment.EndPoint;
        }
        // Bounds receives the partial result even when false is returned.
        bounds = result; return valid && result.IsValid && double.IsFinite(result.Width) && double.IsFinite(result.Height);
    }
    private static bool Finite(Pnt point) => double.IsFinite(point.X) && double.IsFinite(point.Y);
    /// <summary>
    /// Evaluates the cubic at t by repeated linear interpolation of the control points.
    /// </summary>
    private static Pnt Evaluate(Pnt p0, Pnt p1, Pnt p2, Pnt p3, double t) {
        Pnt Lerp(Pnt a, Pnt b) => new((1 - t) * a.X + t * b.X, (1 - t) * a.Y + t * b.Y, 0);
        return Lerp(Lerp(Lerp(p0, p1), Lerp(p1, p2)), Lerp(Lerp(p1, p2), Lerp(p2, p3)));
    }
    /// <summary>
    /// The derivative of a cubic Bezier coordinate, divided by 3, is (a-2b+c)t² + 2(b-a)t + a. Only
    /// roots strictly inside (0,1) are returned, because the endpoints are added separately.
    /// </summary>
    private static IEnumerable<double> Roots(double p0, double p1, double p2, double p3) {
        double a = p1 - p0, b = p2 - p1, c = p3 - p2, aa = a - 2 * b + c, bb = 2 * (b - a), cc = a;
        // Dividing by the largest coefficient keeps bb*bb and 4*aa*cc from overflowing; a
        // derivative that is zero everywhere yields no roots.
        double scale = Math.Max(Math.Abs(aa), Math.Max(Math.Abs(bb), Math.Abs(cc))); if (scale == 0 || !double.IsFinite(scale)) yield break; aa /= scale; bb /= scale; cc /= scale;
        if (aa == 0) { if (bb != 0) { double r = -cc / bb; if (r is > 0 and < 1) yield return r; } yield break; }
        double disc = bb * bb - 4 * aa * cc; if (disc < 0) yield break;
        // Computes q = -(bb + sign(bb)·√disc)/2 and takes the roots q/aa and cc/q to avoid
        // cancellation; for aa=1, bb=-1, cc=0.21, disc=0.16, q=0.7, and the roots are 0.7 and 0.3.
        double q = -0.5 * (bb + Math.CopySign(Math.Sqrt(disc), bb));
        // q is zero only when bb and disc are both zero, which leaves the single double root
        // -bb/(2aa).
        if (q == 0) { double r = -bb / (2 * aa); if (r is > 0 and < 1) yield return r; yield break; }
        double first = q / aa, second = cc / q;
        if (first is > 0 and < 1) yield return first;
        if (second is > 0 and < 1 && second != first) yield return second;
    }
    /// <summary>
    /// Uses the absolute value with a floor of 0.001, so -5 becomes 5 and 0 becomes 0.001.
    /// </summary>
    internal static double TargetSize(double value, string parameter) { if (!double.IsFinite(value)) throw new ArgumentOutOfRangeException(parameter); return Math.Max(0.001, Math.Abs(value)); }
    internal static double ResizeRatio(double? requested, double span, string parameter) {
        if (requested is null) return 1;
        double target = TargetSize(requested.Value, parameter);
        // A zero span can only stay at the floor size, which gives ratio 1; any other target
        // throws.
        if (span == 0) { if (target == 0.001) return 1; throw new InvalidOperationException("A zero-span curve axis cannot be stretched to a nonzero size."); }
        double ratio = target / span;
        // A negative span gives a negative ratio, which is rejected here.
        if (!double.IsFinite(ratio) || ratio <= 0) throw new ArgumentOutOfRangeException(parameter);
        return ratio;
    }
    /// <summary>
    /// Stretching an axis by ratio multiplies the tangent of the shear angle. Atan returns a value
    /// in (-90°, 90°), so the nearest multiple of 180° to the original is added back; 135° with
    /// ratio 2 gives -63.43° + 180° = 116.57°.
    /// </summary>
    internal static double StretchShearAngle(double angle, double ratio) {
        if (ratio == 1) return angle;
        double stretched = Math.Atan(Math.Tan(angle * Math.PI / 180) * ratio) * 180 / Math.PI;
        return stretched + 180 * Math.Round((angle - stretched) / 180);
    }
    internal static double StretchShearRadians(double angle, double ratio) {
        if (ratio == 1) return angle;
        // A zero tangent returns the angle as it is, so an angle of π stays π.
        double tan = Math.Tan(angle); if (tan == 0) return angle;
        double stretched = Math.Atan(tan * ratio);
        return stretched + Math.PI * Math.Round((angle - stretched) / Math.PI);
    }
    /// <summary>
    /// A non-finite point returns false and leaves result unchanged.
    /// </summary>
    internal static bool Add(Pnt point, ref DisplayBounds2D result) { if (!Finite(point)) return false; result = result.Union(new(point.X, point.Y, point.X, point.Y)); return true; }
}
internal static class PrimitiveSurfaceResize {
    internal static bool TrySet(Shape shape, string property, double value) {
        var model = shape.Body?.Model;
        // Declines when there is no model, when undo is restoring, when the shape is not the
        // registered instance for its Guid, or when the body has no surface resize bindings.
        if (model is null || model.UndoHandler.IsRestoring || model.FindInstance(shape.Guid) != shape || !Topology.SurfaceResizeBindings.Find(shape.Body).Any()) return false;
        var values = ((IPrimitiveSizeFields)shape).ReadSizes(); values[property] = value; Apply(shape, values, null); return true;
    }
    internal static void Apply(Shape shape, IReadOnlyDictionary<string, double> values, Pnt? position) {
        var body = shape.Body; var model = body.Model; var fields = (IPrimitiveSizeFields)shape;
        // Returns without doing anything when every current size matches values and the position
        // is absent or equal within 1e-12; values must contain every current size key.
        if (fields.ReadSizes().All(p => values[p.Key] == p.Value) && (position is null || position.Value.IsEqual(body.Position, 1e-12))) return;
        // The trial clone gets the new sizes and is invalidated, so GetBRep rebuilds it without
        // touching the original shape.
        Shape clone = (Shape)ExistingGeometryClone.Create(shape, out _); var cf = (IPrimitiveSizeFields)clone; cf.InstallSizes(values); clone.Invalidate();
        var brep = clone.GetBRep(); if (brep is null || clone.HasErrors) throw new InvalidOperationException("模型缩放未生成有效几何，已保留原模型。");
        var before = fields.ResizeAxes; var after = cf.ResizeAxes;
        // Lays out three rows of four values with per-axis scale ratios at 0, 5 and 10 and a zero
        // last column; axes (10,20,30) going to (20,20,15) give 2, 1 and 0.5.
        var matrix = new double[] { after.Item1 / before.Item1, 0, 0, 0, 0, after.Item2 / before.Item2, 0, 0, 0, 0, after.Item3 / before.Item3, 0 };
        var oldFaces = TopoDSShapeExtensions.Faces(shape.GetBRep(), true); var newFaces = TopoDSShapeExtensions.Faces(brep, true);
        // Face i of the old shape is paired with face i of the new one, so the counts must match.
        if (oldFaces.Count != newFaces.Count) throw new InvalidOperationException("模型拓扑已改变，请重新应用包裹。");
        var indexes = Enumerable.Range(0, oldFaces.Count).ToArray();
        var parts = Topology.SurfaceResizeBindings.Prepare(body, brep, TELVIBEX.Core.Auxiliary.SurfaceCoatPreparation.Signature(clone), matrix, indexes);
        parts.Insert(0, new SizePart(model, shape, values));
        if (position is not null) parts.Add(body.PreparePlacementEdit(model, shape, position.Value, body.Rotation));
        ObjectEditTransaction.Apply(model, parts);
    }
    private sealed class SizePart : PreparedObjectEditPart {
        private readonly Shape _shape; private readonly IPrimitiveSizeFields _fields; private readonly Dictionary<string, double> _before, _after;
        internal override Topology.Model Owner { get; }
        internal override string TargetKey => _shape.Guid+"/primitive-size";
        /// <summary>
        /// No-op when every recorded size equals its target.
        /// </summary>
        internal override bool IsNoOp => _before.All(p => _after[p.Key] == p.Value);
        internal override IEnumerable<Shape> AffectedShapes => [_shape];
        internal override IEnumerable<Shape> ChangedGeometryShapes => AffectedShapes;
        internal SizePart(Topology.Model owner, Shape shape, IReadOnlyDictionary<string, double> after) { Owner = owner; _shape = shape; _fields = (IPrimitiveSizeFields)shape; _before = _fields.ReadSizes(); _after=new(after); }
        /// <summary>
        /// Throws when the shape has left the model or any size differs from the value captured
        /// when the part was built.
        /// </summary>
        internal override void ValidateBeforeInstall() { if (_shape.OwnerDocument != Owner || Owner.FindInstance(_shape.Guid) != _shape || _before.Any(p => _fields.ReadSizes()[p.Key] != p.Value)) throw new InvalidOperationException("模型已改变，请重新应用尺寸。"); }
        internal override void InstallRaw() => _fields.InstallSizes(_after); internal override void RollbackRaw() => _fields.InstallSizes(_before);
        /// <summary>
        /// Publishes only the keys whose value changes.
        /// </summary>
        internal override void Publish() => _fields.PublishSizes(_after.Keys.Where(k => _before[k] != _after[k]));
        internal override void ProjectToClone(Func<Guid, Topology.Entity?> resolve) { if (resolve(_shape.Guid) is Shape clone && clone is IPrimitiveSizeFields cf) { cf.InstallSizes(_after); clone.Invalidate(); } }
        /// <summary>
        /// The undo state stores the prior sizes, so a part prepared from it installs those sizes
        /// and reads its own before values fresh.
        /// </summary>
        internal override ObjectEditState CaptureUndoState() => new SizeState(_shape.Guid, _before);
        /// <summary>
        /// Compares target values over this part's keys only.
        /// </summary>
        internal override bool HasSameResult(PreparedObjectEditPart other) => other is SizePart p && p._shape==_shape && _after.All(v => p._after[v.Key] == v.Value);
    }
    private sealed class SizeState : ObjectEditState { private Guid id; private Dictionary<string, double> values; public SizeState(Guid id, Dictionary<string,double> values){this.id=id;this.values=values;} internal override PreparedObjectEditPart Prepare(Topology.Model owner)=>new SizePart(owner,(Shape)owner.FindInstance(id)!,values); }
}
