/*
 * Rewrites a 65×65 correction table so the laser lands where a manually measured target grid says
 * it should, and separately solves a scale-and-rotation-only lens geometry from ruler
 * measurements. Build checks every measurement against the grid's target list and builds a mesh of
 * measured positions. For each controller node it inverts that mesh to find the target coordinate
 * that lands at the node's logical position, resamples the baseline table there, and blends toward
 * the baseline near the grid edge. Values leaving the controller range are rejected rather than
 * clipped, and the written table is checked for folded cells and a self-crossing boundary before
 * it is returned.
 */
using System.Buffers.Binary;
using System.IO;
namespace TELVIBEX.Core.Laser.Calibration;

/// <summary>将物理平台实测的测量点偏差安全反求为 COR 数据网格修正；超出 XY 修正范围时拒绝而不截断。</summary>
public static class Mm3dManualCorrectionBuilder
{
    public static Mm3dManualCorrectionResult Build(
        byte[] baselineCor,
        Mm3dLensGeometry geometry,
        Mm3dManualGridDefinition definition,
        IReadOnlyList<Mm3dManualMeasurement> measurements,
        double edgeBlendFraction = .10)
    {
        ArgumentNullException.ThrowIfNull(baselineCor); ArgumentNullException.ThrowIfNull(geometry); ArgumentNullException.ThrowIfNull(definition); ArgumentNullException.ThrowIfNull(measurements);
        geometry.Validate();
        // 50700 bytes is 65×65 records of 12 bytes each, read below as three little-endian int32
        // values for X, Y and Z.
        if (baselineCor.Length != 50700) throw new InvalidDataException("基准 COR 必须包含完整的 65×65 XYZ 数据。");
        if (definition.SpanMm >= geometry.FieldMm) throw new InvalidDataException("手动网格必须小于镜头全幅，给反演及边缘渐退保留余量。");
        // The fraction is relative to the grid span: with a 100 mm span and .10, the weight ramps
        // from 0 to 1 between 50 mm and 40 mm from the centre on each axis.
        if (!double.IsFinite(edgeBlendFraction) || edgeBlendFraction is < .05 or > .25) throw new ArgumentOutOfRangeException(nameof(edgeBlendFraction), "边缘渐退比例必须在 5% 到 25% 之间。");

        // Maps grid millimetres through the current lens affine; multiplying the result by
        // commandScale gives controller units.
        var logicalToCommand = Affine.From(new Mm3dLensAffineTransform(geometry));
        var targets = definition.CreateTargets();
        // Together with the per-index seen flags below, this count check means every target gets
        // exactly one measurement.
        if (measurements.Count != targets.Count) throw new InvalidDataException("每个目标点都必须提供一次实测坐标。");
        var measured = new Point[targets.Count]; var seen = new bool[targets.Count];
        double squared = 0, maximumSquared = 0;
        // 65536 command units span the full field, so a 100 mm field gives 655.36 units per mm.
        double commandScale = 65536d / geometry.FieldMm;
        foreach (var measurement in measurements)
        {
            if (measurement is null || measurement.Index < 0 || measurement.Index >= targets.Count || seen[measurement.Index])
                throw new InvalidDataException("实测点编号缺失、重复或越界。");
            seen[measurement.Index] = true;
            var target = targets[measurement.Index];
            // The 1e-8 match means a template exported for a different grid definition is refused
            // instead of being paired with the wrong targets.
            if (!double.IsFinite(measurement.TargetXmm) || !double.IsFinite(measurement.TargetYmm)
                || Math.Abs(target.Xmm - measurement.TargetXmm) > 1e-8 || Math.Abs(target.Ymm - measurement.TargetYmm) > 1e-8)
                throw new InvalidDataException("实测文件的目标坐标与当前网格不符，请使用本次导出的模板。");
            if (!double.IsFinite(measurement.MeasuredXmm) || !double.IsFinite(measurement.MeasuredYmm)
                || Math.Abs(measurement.MeasuredXmm) > geometry.FieldMm || Math.Abs(measurement.MeasuredYmm) > geometry.FieldMm)
                throw new InvalidDataException("实测坐标必须为镜头范围内的有限毫米值。");
            RequireCommandRange(logicalToCommand.Map(new Point(target.Xmm, target.Ymm)) * commandScale, "目标网格经当前镜头仿射后超出控制器坐标范围。");
            // Mesh reads this array row-major by GridSize, so the order of the measurement list
            // does not matter, only each Index.
            measured[measurement.Index] = new Point(measurement.MeasuredXmm, measurement.MeasuredYmm);
            var delta = measured[measurement.Index] - new Point(target.Xmm, target.Ymm);
            // Sums squared deviations for the RMS and keeps the largest for the worst-case value,
            // both in millimetres, returned in the result.
            squared += delta.LengthSquared; maximumSquared = Math.Max(maximumSquared, delta.LengthSquared);
        }
        // The Mesh constructor rejects folded or self-crossing measured grids before any output is
        // built.
        var mesh = new Mesh(definition, measured);
        var baseline = Mm3dCorGrid.Parse(baselineCor);
        // 必须先验证基准自身坐标可无截断构造。
        for (int offset = 0; offset < baselineCor.Length; offset += 12)
        {
            for (int axis = 0; axis < 2; axis++)
            {
                // Integer division truncates toward zero, so raw 81919 gives 8191 and passes while
                // 81920 gives 8192 and is rejected.
                int value = BinaryPrimitives.ReadInt32LittleEndian(baselineCor.AsSpan(offset + axis * 4, 4));
                if (value / 10 is < -8192 or > 8191) throw new InvalidDataException("基准 COR 的 XY 超出控制器范围，不能以截断数据求解手动校正。");
            }
            int baselineZ = BinaryPrimitives.ReadInt32LittleEndian(baselineCor.AsSpan(offset + 8, 4));
            if (baselineZ / 10 is < short.MinValue or > short.MaxValue) throw new InvalidDataException("基准 COR 的 Z/焦点超出控制器范围，不能以截断数据重采样。");
        }

        // Working on a copy keeps every record not rewritten below byte-identical to the baseline.
        var output = (byte[])baselineCor.Clone();
        int updated = 0, blended = 0, unchanged = 0;
        for (int row = 0; row < 65; row++)
            for (int column = 0; column < 65; column++)
            {
                // Nodes are 1024 units apart starting at -32768, so column 64 lands exactly on
                // +32768.
                var command = new Point(-32768 + column * 1024, -32768 + row * 1024);
                var logical = logicalToCommand.Inverse(command * (1 / commandScale));
                // TryInverse returns the target-grid coordinate whose measured landing point
                // equals this node's logical position; nodes outside the measured mesh keep their
                // baseline values.
                if (!mesh.TryInverse(logical, out var desired)) { unchanged++; continue; }
                double edgeDistance = Math.Clamp(Math.Min(.5 - Math.Abs(desired.X / definition.SpanMm), .5 - Math.Abs(desired.Y / definition.SpanMm)) / edgeBlendFraction, 0, 1);
                // Smoothstep of the edge distance: distance 0.5 gives 0.5·0.5·(3−1) = 0.5, and
                // distance 1 gives full weight.
                double weight = edgeDistance * edgeDistance * (3 - 2 * edgeDistance);
                if (weight <= 1e-12) { unchanged++; continue; }
                var desiredCommand = logicalToCommand.Map(desired) * commandScale;
                RequireCommandRange(desiredCommand, "逆解所需命令超出基准 COR 定义域；请缩小校正网格。");
                // baselineDelta is where the baseline currently sends this node; desiredDelta is
                // where the baseline sends desiredCommand, interpolated between nodes.
                var baselineDelta = command + new Point(baseline.GetDx(column, row), baseline.GetDy(column, row));
                var desiredDelta = desiredCommand + SampleDelta(baseline, desiredCommand);
                // With weight 1 the node reproduces the baseline's output for desiredCommand; with
                // weight 0 it stays as before, and edge nodes fall in between.
                var targetDelta = baselineDelta + (desiredDelta - baselineDelta) * weight;
                var finalIncrement = targetDelta - command;
                // checked makes an out-of-int result throw OverflowException before the 14-bit
                // test runs.
                int dx = checked((int)Math.Round(finalIncrement.X, MidpointRounding.AwayFromZero));
                int dy = checked((int)Math.Round(finalIncrement.Y, MidpointRounding.AwayFromZero));
                // assembly COR 的 XY 为 14 位（-8192..8191），不是完整 65536。
                if (dx is < -8192 or > 8191 || dy is < -8192 or > 8191)
                    throw new InvalidDataException("手动逆解超过 COR 的 14 位 XY 修正范围，已拒绝而未截断。");
                int recordOffset = (row * 65 + column) * 12;
                // Values are written as ten times the node value, matching the division by 10 used
                // when the baseline was checked, and only when they differ.
                if (dx != baseline.GetDx(column, row)) BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(recordOffset, 4), dx * 10);
                if (dy != baseline.GetDy(column, row)) BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(recordOffset + 4, 4), dy * 10);
                // Z is resampled at desiredCommand and blended with the same weight as XY.
                double targetZ = baseline.GetDz(column, row) + (SampleZ(baseline, desiredCommand) - baseline.GetDz(column, row)) * weight;
                int safeZ = (int)Math.Round(targetZ, MidpointRounding.AwayFromZero);
                if (safeZ != baseline.GetDz(column, row)) BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(recordOffset + 8, 4), safeZ * 10);
                // Nodes at practically full weight count as updated; the rest count as blended.
                if (weight >= .999999999999) updated++; else blended++;
            }
        // Requires at least one node fully inside the blend margin, otherwise the result would be
        // edge ramp only.
        if (updated == 0) throw new InvalidDataException("有效内区不足一个控制器节点，请扩大测量网格或检查坐标。");
        // The RMS divides by the number of targets: errors of 3 and 4 mm over two targets give
        // √(25/2) ≈ 3.54.
        return new Mm3dManualCorrectionResult(output, Math.Sqrt(squared / targets.Count), Math.Sqrt(maximumSquared), updated, blended, unchanged, edgeBlendFraction, baselineCor, geometry, ValidateOutputGrid(Mm3dCorGrid.Parse(output), baseline));
    }

    /// <summary>求取只含尺度与旋转修正的镜头 MCS；实测原点按修正后仿射求其轴上交点。</summary>
    public static Mm3dLensGeometry SolveBasic(Mm3dLensGeometry current, Mm3dManualBasicMeasurements measurements)
    {
        ArgumentNullException.ThrowIfNull(current); ArgumentNullException.ThrowIfNull(measurements); current.Validate();
        foreach (double length in new[] { measurements.TargetWidthMm, measurements.TargetHeightMm })
            if (!double.IsFinite(length) || length <= 0 || length > current.FieldMm) throw new InvalidDataException("目标标尺长度必须为镜头全幅内的正毫米值。");
        foreach (double length in new[] { measurements.MeasuredWidthMm, measurements.MeasuredHeightMm })
            if (!double.IsFinite(length) || length <= 0 || length > current.FieldMm * 2) throw new InvalidDataException("实测标尺长度必须为正毫米值，且不能超过镜头全幅的两倍。");
        if (!double.IsFinite(measurements.MeasuredOriginXmm) || !double.IsFinite(measurements.MeasuredOriginYmm) || !double.IsFinite(measurements.MeasuredAngleDegrees)
            || Math.Abs(measurements.MeasuredOriginXmm) > current.FieldMm || Math.Abs(measurements.MeasuredOriginYmm) > current.FieldMm || Math.Abs(measurements.MeasuredAngleDegrees) > 180)
            throw new InvalidDataException("实测原点或角度超出有效范围。");

        // Models the observed distortion: scale ratios measured over target, the measured angle in
        // degrees, and the measured origin as translation.
        var measuredTransform = new Affine(
            measurements.MeasuredWidthMm / measurements.TargetWidthMm,
            measurements.MeasuredHeightMm / measurements.TargetHeightMm,
            measurements.MeasuredAngleDegrees,
            measurements.MeasuredOriginXmm,
            measurements.MeasuredOriginYmm);
        var currentTransform = Affine.From(new Mm3dLensAffineTransform(current));
        // The effective mapping applies the current transform after undoing the measured one; its
        // images of the origin and unit axes give the new linear part.
        var effectiveOrigin = currentTransform.Map(measuredTransform.Inverse(new Point(0, 0)));
        var effectiveX = currentTransform.Map(measuredTransform.Inverse(new Point(1, 0))) - effectiveOrigin;
        var effectiveY = currentTransform.Map(measuredTransform.Inverse(new Point(0, 1))) - effectiveOrigin;
        // ratioX is the length of the new X axis; ratioY is the signed component of the Y axis
        // perpendicular to it, negative when handedness flips.
        double ratioX = Math.Sqrt(effectiveX.LengthSquared);
        double ratioY = Cross(effectiveX, effectiveY) / ratioX;
        if (ratioX < 1e-8 || Math.Abs(ratioY) < 1e-8 || ratioX > 100 || Math.Abs(ratioY) > 100)
            throw new InvalidDataException("实测值产生异常比例，请检查单位。");
        // A non-zero dot product means the axes are not perpendicular, which scale and angle alone
        // cannot express.
        if (Math.Abs(effectiveX.X * effectiveY.X + effectiveX.Y * effectiveY.Y) > 1e-8 * ratioX * Math.Sqrt(effectiveY.LengthSquared))
            throw new InvalidDataException("当前仿射与实测旋转组合需要剪切；请用多点手动网格校正，不能仅改比例/角度。");

        // Angle of the new X axis in radians; it is stored in degrees.
        double angle = Math.Atan2(effectiveX.Y, effectiveX.X);
        double cos = Math.Cos(angle), sin = Math.Sin(angle);
        var center = new Point(current.RotateCenterX, current.RotateCenterY);
        var rotatedCurrentCenter = new Point(cos * center.X - sin * center.Y, sin * center.X + cos * center.Y);
        // Subtracts center − R·center, the shift that rotating by this angle about RotateCenter
        // gives the origin.
        var localOrigin = effectiveOrigin - center + rotatedCurrentCenter;
        double determinant = Cross(effectiveX, effectiveY);

        var corrected = current.Clone();
        corrected.ScaleX = ratioX; corrected.ScaleY = ratioY; corrected.RotateAngle = angle * 180 / Math.PI;
        // Cramer's rule solves OffsetX·effectiveX + OffsetY·effectiveY = localOrigin.
        corrected.OffsetX = Cross(localOrigin, effectiveY) / determinant;
        corrected.OffsetY = Cross(effectiveX, localOrigin) / determinant;
        corrected.Validate();
        return corrected;
    }

    /// <summary>
    /// Bilinear interpolation of the baseline XY offsets at a command position.
    /// </summary>
    private static Point SampleDelta(Mm3dCorGrid grid, Point command)
    {
        Point At(int ix, int iy) => new(grid.GetDx(ix, iy), grid.GetDy(ix, iy));
        // Converts to fractional node indices: command 512 gives 32.5, so x0 = 32 and u = 0.5.
        double gx = (command.X + 32768) / 1024, gy = (command.Y + 32768) / 1024;
        // Clamping to 63 keeps x0 + 1 within the 65 nodes, and +32768 is reached as x0 = 63 with u
        // = 1.
        int x0 = Math.Clamp((int)Math.Floor(gx), 0, 63), y0 = Math.Clamp((int)Math.Floor(gy), 0, 63);
        double u = gx - x0, v = gy - y0;
        return At(x0, y0) * ((1 - u) * (1 - v)) + At(x0 + 1, y0) * (u * (1 - v)) + At(x0, y0 + 1) * ((1 - u) * v) + At(x0 + 1, y0 + 1) * (u * v);
    }
    /// <summary>
    /// Same interpolation as SampleDelta, applied to Z.
    /// </summary>
    private static double SampleZ(Mm3dCorGrid grid, Point command)
    {
        double gx = (command.X + 32768) / 1024, gy = (command.Y + 32768) / 1024;
        int x0 = Math.Clamp((int)Math.Floor(gx), 0, 63), y0 = Math.Clamp((int)Math.Floor(gy), 0, 63);
        double u = gx - x0, v = gy - y0;
        return grid.GetDz(x0, y0) * ((1 - u) * (1 - v)) + grid.GetDz(x0 + 1, y0) * (u * (1 - v))
             + grid.GetDz(x0, y0 + 1) * ((1 - u) * v) + grid.GetDz(x0 + 1, y0 + 1) * (u * v);
    }
    private static void RequireCommandRange(Point point, string message)
    {
        // The small epsilon accepts the exact ±32768 edge despite floating-point rounding.
        if (!double.IsFinite(point.X) || !double.IsFinite(point.Y) || point.X < -32768.0000001 || point.X > 32768.0000001
            || point.Y < -32768.0000001 || point.Y > 32768.0000001) throw new InvalidDataException(message);
    }
    /// <summary>
    /// Cells containing any rewritten corner must keep a minimum Jacobian above 1; cells with four
    /// untouched corners are only counted when at or below 1, and that count is returned.
    /// </summary>
    private static int ValidateOutputGrid(Mm3dCorGrid grid, Mm3dCorGrid baseline)
    {
        // Position each node actually lands at: its nominal command plus its offset.
        Point At(int x, int y) => new(-32768 + x * 1024 + grid.GetDx(x, y), -32768 + y * 1024 + grid.GetDy(x, y));
        bool Unchanged(int x, int y) => grid.GetDx(x, y) == baseline.GetDx(x, y) && grid.GetDy(x, y) == baseline.GetDy(x, y);
        int blended = 0;
        for (int row = 0; row < 64; row++)
            for (int column = 0; column < 64; column++)
                // 未改单元保留 MM3D 原样，不因其原有变形而拒绝。
                if (Unchanged(column, row) && Unchanged(column + 1, row) && Unchanged(column, row + 1) && Unchanged(column + 1, row + 1))
                {
                    if (CellMinimumJacobian(At(column, row), At(column + 1, row), At(column, row + 1), At(column + 1, row + 1)) <= 1) blended++;
                }
                else
                    ValidateCell(At(column, row), At(column + 1, row), At(column, row + 1), At(column + 1, row + 1), 1, $"新校正单元 ({column},{row}) 存在折叠或退化，已拒绝生成。请核对实测点或增加边缘渐退宽度。");
        // The boundary check ignores segment pairs whose four endpoints are all untouched.
        ValidateBoundary(65, At, 1e-7, "新校正涉及的外边界自交，已拒绝生成。", Unchanged);
        return blended;
    }
    /// <summary>
    /// Walks the outer ring in one direction, 4·(n−1) points, 256 for n = 65, and tests every pair
    /// of non-adjacent segments.
    /// </summary>
    private static void ValidateBoundary(int n, Func<int, int, Point> at, double tolerance, string message, Func<int, int, bool>? isUnchanged = null)
    {
        var boundary = new List<Point>(); var unchanged = new List<bool>(); void Add(int x, int y) { boundary.Add(at(x, y)); unchanged.Add(isUnchanged?.Invoke(x, y) ?? false); }
        for (int x = 0; x < n; x++) Add(x, 0);
        for (int y = 1; y < n; y++) Add(n - 1, y);
        for (int x = n - 2; x >= 0; x--) Add(x, n - 1);
        for (int y = n - 2; y > 0; y--) Add(0, y);
        // Skips neighbouring segments and the first/last pair, which share a point, plus pairs
        // where isUnchanged marks all four endpoints.
        for (int i = 0; i < boundary.Count; i++)
            for (int j = i + 1; j < boundary.Count; j++)
                if (j != i + 1 && (i != 0 || j != boundary.Count - 1) && (!unchanged[i] || !unchanged[(i + 1) % boundary.Count] || !unchanged[j] || !unchanged[(j + 1) % boundary.Count]) && SegmentsMeet(boundary[i], boundary[(i + 1) % boundary.Count], boundary[j], boundary[(j + 1) % boundary.Count], tolerance))
                    throw new InvalidDataException(message);
    }
    /// <summary>
    /// A bounding-box rejection, then orientation tests; touching or collinear segments within
    /// tolerance count as meeting.
    /// </summary>
    private static bool SegmentsMeet(Point a, Point b, Point c, Point d, double tolerance)
    {
        if (Math.Max(a.X, b.X) < Math.Min(c.X, d.X) - tolerance || Math.Max(c.X, d.X) < Math.Min(a.X, b.X) - tolerance
            || Math.Max(a.Y, b.Y) < Math.Min(c.Y, d.Y) - tolerance || Math.Max(c.Y, d.Y) < Math.Min(a.Y, b.Y) - tolerance) return false;
        double o1 = Cross(b - a, c - a), o2 = Cross(b - a, d - a), o3 = Cross(d - c, a - c), o4 = Cross(d - c, b - c);
        return o1 * o2 <= tolerance * tolerance && o3 * o4 <= tolerance * tolerance;
    }
    private static double Cross(Point a, Point b) => a.X * b.Y - a.Y * b.X;
    private static void ValidateCell(Point a, Point b, Point c, Point d, double minimum, string message) { if (CellMinimumJacobian(a, b, c, d) <= minimum) throw new InvalidDataException(message); }
    /// <summary>
    /// For the bilinear cell the Jacobian is cross(e + g·v, f + g·u), which is linear in u and v,
    /// so its minimum is at one of these four corners.
    /// </summary>
    private static double CellMinimumJacobian(Point a, Point b, Point c, Point d)
    {
        var e = b - a; var f = c - a; var g = d - b - c + a;
        return Math.Min(Math.Min(Cross(e, f), Cross(e, f + g)), Math.Min(Cross(e + g, f), Cross(e + g, f + g)));
    }

    /// <summary>
    /// Value type for both millimetre and command-unit coordinates.
    /// </summary>
    private readonly record struct Point(double X, double Y)
    {
        public static Point operator +(Point a, Point b) => new(a.X + b.X, a.Y + b.Y);
        public static Point operator -(Point a, Point b) => new(a.X - b.X, a.Y - b.Y);
        public static Point operator *(Point p, double s) => new(p.X * s, p.Y * s);
        public double LengthSquared => X * X + Y * Y;
    }

    /// <summary>
    /// Linear part stored as images of the unit axes, plus a translation; construction fails when
    /// it cannot be inverted.
    /// </summary>
    private sealed class Affine
    {
        private readonly Point _x, _y, _translation; private readonly double _determinant;
        private Affine(Point x, Point y, Point translation) { _x = x; _y = y; _translation = translation; _determinant = Cross(x, y); if (!double.IsFinite(_determinant) || Math.Abs(_determinant) < 1e-12) throw new InvalidDataException("镜头仿射不可逆。"); }
        /// <summary>
        /// Angle in degrees; the axes are scaled by sx and sy, then rotated.
        /// </summary>
        public Affine(double sx, double sy, double angle, double tx, double ty)
            : this(new Point(sx * Math.Cos(angle * Math.PI / 180), sx * Math.Sin(angle * Math.PI / 180)),
                new Point(-sy * Math.Sin(angle * Math.PI / 180), sy * Math.Cos(angle * Math.PI / 180)), new Point(tx, ty)) { }
        /// <summary>
        /// Recovers axes and translation from the images of (0,0), (1,0) and (0,1).
        /// </summary>
        public static Affine From(Mm3dLensAffineTransform transform)
        {
            var o = transform.MapPointMm(0, 0); var x = transform.MapPointMm(1, 0); var y = transform.MapPointMm(0, 1);
            return new Affine(new Point(x.Item1 - o.Item1, x.Item2 - o.Item2), new Point(y.Item1 - o.Item1, y.Item2 - o.Item2), new Point(o.Item1, o.Item2));
        }
        public Point Map(Point p) => _x * p.X + _y * p.Y + _translation;
        /// <summary>
        /// Cramer's rule on the 2×2 linear part after removing the translation.
        /// </summary>
        public Point Inverse(Point p) { var q = p - _translation; return new Point(Cross(q, _y) / _determinant, Cross(_x, q) / _determinant); }
    }

    /// <summary>
    /// Grid of measured landing points, indexed like the targets, that can be inverted from a
    /// landing point back to a target-grid coordinate.
    /// </summary>
    private sealed class Mesh
    {
        private readonly Mm3dManualGridDefinition _definition; private readonly Point[] _points; private readonly double _tolerance;
        public Mesh(Mm3dManualGridDefinition definition, Point[] points)
        {
            _definition = definition; _points = points; _tolerance = definition.SpanMm * 1e-9;
            // The minimum area is 1e-6 of a nominal cell: span 40 and n = 5 give 10² · 1e-6 = 1e-4
            // mm².
            int n = definition.GridSize; double minimumCellAreaMmSquared = Math.Pow(definition.SpanMm / (n - 1), 2) * 1e-6;
            for (int row = 0; row < n - 1; row++) for (int column = 0; column < n - 1; column++)
                    ValidateCell(At(column, row), At(column + 1, row), At(column, row + 1), At(column + 1, row + 1), minimumCellAreaMmSquared,
                        $"实测网格单元 ({column + 1},{row + 1}) 翻转、交叉或退化，请检查点序、坐标方向和测量值。");
            // A non-crossing outer boundary plus positively oriented cells is what the inverse
            // relies on to be unique.
            ValidateBoundary(n, At, _tolerance, "实测网格外边界自交，不能建立唯一逆映射。", null);
        }
        private Point At(int x, int y) => _points[y * _definition.GridSize + x];
        public bool TryInverse(Point desired, out Point logical)
        {
            logical = default; bool found = false; int n = _definition.GridSize;
            for (int row = 0; row < n - 1; row++) for (int column = 0; column < n - 1; column++)
                {
                    var p00 = At(column, row); var p10 = At(column + 1, row); var p01 = At(column, row + 1); var p11 = At(column + 1, row + 1);
                    // Cheap bounding-box rejection before solving the bilinear inverse for this
                    // cell.
                    if (desired.X < Math.Min(Math.Min(p00.X, p10.X), Math.Min(p01.X, p11.X)) - _tolerance
                        || desired.X > Math.Max(Math.Max(p00.X, p10.X), Math.Max(p01.X, p11.X)) + _tolerance
                        || desired.Y < Math.Min(Math.Min(p00.Y, p10.Y), Math.Min(p01.Y, p11.Y)) - _tolerance
                        || desired.Y > Math.Max(Math.Max(p00.Y, p10.Y), Math.Max(p01.Y, p11.Y)) + _tolerance)
                        continue;
                    var b = p10 - p00; var c = p01 - p00; var d = p11 - p10 - p01 + p00;
                    double scale = _tolerance * _definition.SpanMm;
                    // Point-inside test against the edges p00→p10→p11→p01, valid because the
                    // constructor enforces positive orientation.
                    bool convex = Cross(p10 - p00, desired - p00) >= -scale && Cross(p11 - p10, desired - p10) >= -scale
                        && Cross(p01 - p11, desired - p11) >= -scale && Cross(p00 - p01, desired - p01) >= -scale;
                    double u = .5, v = .5;
                    // Newton iteration from the cell centre on the bilinear map, at most 30 steps.
                    for (int iteration = 0; iteration < 30; iteration++)
                    {
                        var residual = p00 + b * u + c * v + d * (u * v) - desired;
                        if (residual.LengthSquared <= _tolerance * _tolerance) break;
                        var jacobianU = b + d * v; var jacobianV = c + d * u;
                        double determinant = Cross(jacobianU, jacobianV);
                        if (Math.Abs(determinant) < 1e-15) break;
                        // One Newton step, using the 2×2 Jacobian inverse via cross products.
                        u -= Cross(residual, jacobianV) / determinant; v -= Cross(jacobianU, residual) / determinant;
                        if (!double.IsFinite(u) || !double.IsFinite(v) || Math.Abs(u) > 1e6 || Math.Abs(v) > 1e6) break;
                    }
                    if (!double.IsFinite(u) || !double.IsFinite(v) || u < -1e-8 || u > 1 + 1e-8 || v < -1e-8 || v > 1 + 1e-8
                        || (p00 + b * u + c * v + d * (u * v) - desired).LengthSquared > _tolerance * _tolerance)
                    {
                        // Failing inside the cell is an error; failing outside just means this
                        // cell does not contain the point.
                        if (convex) throw new InvalidDataException("实测单元内部逆解未收敛；请检查异常变形或增加测量点，不能将其当成未测量外区。");
                        continue;
                    }
                    // Maps cell coordinates to millimetres centred on zero: span 40, n = 5, column
                    // 1 and u = 0.5 give 40·(1.5/4 − 0.5) = −5.
                    var candidate = new Point(_definition.SpanMm * ((column + Math.Clamp(u, 0, 1)) / (n - 1) - .5), _definition.SpanMm * ((row + Math.Clamp(v, 0, 1)) / (n - 1) - .5));
                    // Hits from neighbouring cells on a shared edge agree within ten tolerances;
                    // anything farther apart is a genuine second solution.
                    if (found && (candidate - logical).LengthSquared > _tolerance * _tolerance * 100)
                        throw new InvalidDataException("实测映射有多个逆解，已拒绝生成校正。");
                    logical = candidate; found = true;
                }
            return found;
        }
    }
}
