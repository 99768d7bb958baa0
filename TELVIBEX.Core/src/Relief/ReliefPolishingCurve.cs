/*
 * Validates and stores one planar section: closed 2D contours placed in 3D by an origin and two
 * orthonormal axes. It pairs that section with engraving settings in an immutable record. The
 * plane's constructor rejects bad layer numbers, non-finite values, non-orthonormal axes, short or
 * zero-area contours and an empty contour set. LocalPoint lifts contour points into 3D. Equality
 * and hashing compare every field and every contour point in order, so the same contours listed in
 * another order, or starting at another vertex, count as different.
 */
using System.Numerics;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Relief;

public sealed class ReliefPolishingPlane : IEquatable<ReliefPolishingPlane>
{
    public int SourceLayerNumber { get; }
    public double SourceWorldHeightMm { get; }
    public Pnt Origin { get; }
    public Vec AxisX { get; }
    public Vec AxisY { get; }
    public IReadOnlyList<IReadOnlyList<Pnt2d>> Contours { get; }

    public ReliefPolishingPlane(
        int sourceLayerNumber,
        double sourceWorldHeightMm,
        Pnt origin,
        Vec axisX,
        Vec axisY,
        IEnumerable<IEnumerable<Pnt2d>> contours)
    {
        ArgumentNullException.ThrowIfNull(contours);
        if (sourceLayerNumber < 1 || !double.IsFinite(sourceWorldHeightMm) ||
            !Finite(origin.X, origin.Y, origin.Z) || !Finite(axisX.X, axisX.Y, axisX.Z) ||
            !Finite(axisY.X, axisY.Y, axisY.Z))
        {
            throw new ArgumentException("抛光切面的层号或坐标无效。");
        }
        // Squared lengths and the dot product are checked within 1e-8. For example, axisX (1,0,0)
        // and axisY (0,1,0) give 1, 1 and 0 and pass.
        var xz = axisX.X * axisX.X + axisX.Y * axisX.Y + axisX.Z * axisX.Z;
        var yz = axisY.X * axisY.X + axisY.Y * axisY.Y + axisY.Z * axisY.Z;
        var dot = axisX.X * axisY.X + axisX.Y * axisY.Y + axisX.Z * axisY.Z;
        if (Math.Abs(xz - 1d) > 1e-8 || Math.Abs(yz - 1d) > 1e-8 || Math.Abs(dot) > 1e-8)
        {
            throw new ArgumentException("抛光切面的两个方向必须是相互垂直的单位方向。");
        }
        var normalized = new List<IReadOnlyList<Pnt2d>>();
        foreach (var contour in contours)
        {
            if (contour is null)
            {
                throw new ArgumentException("抛光轮廓缺失。");
            }
            var points = contour.ToArray();
            // A repeated closing point within 1e-10 is dropped, so a square given as five points
            // is stored as four. This runs before the count check, so [a,b,a] shrinks to two
            // points and is rejected.
            if (points.Length > 1 && Same(points[0], points[^1]))
            {
                points = points[..^1];
            }
            if (points.Length < 3 || points.Any(p => !Finite(p.X, p.Y)))
            {
                throw new ArgumentException("抛光轮廓需要至少三个有限坐标点。");
            }
            // Shoelace fan from the first point, giving twice the signed area; either winding
            // passes. For example, (0,0),(1,0),(0,1) gives 1·1 − 0·0 = 1.
            double area = 0d;
            var first = points[0];
            for (var i = 1; i < points.Length - 1; i++)
            {
                area += (points[i].X - first.X) * (points[i + 1].Y - first.Y) -
                        (points[i].Y - first.Y) * (points[i + 1].X - first.X);
            }
            if (!double.IsFinite(area) || Math.Abs(area) < 1e-16)
            {
                throw new ArgumentException("所选切面的轮廓没有面积。");
            }
            // Points are kept in their given order and winding, without being reordered or
            // reoriented.
            normalized.Add(Array.AsReadOnly(points));
        }
        if (normalized.Count == 0)
        {
            throw new ArgumentException("所选切面没有可生成的闭合轮廓。");
        }
        SourceLayerNumber = sourceLayerNumber;
        SourceWorldHeightMm = sourceWorldHeightMm;
        Origin = origin;
        AxisX = axisX;
        AxisY = axisY;
        Contours = Array.AsReadOnly(normalized.ToArray());
    }

    private static bool Finite(double x, double y) => double.IsFinite(x) && double.IsFinite(y);
    private static bool Finite(double x, double y, double z) => Finite(x, y) && double.IsFinite(z);
    private static bool Same(Pnt2d a, Pnt2d b) => Math.Abs(a.X - b.X) < 1e-10 && Math.Abs(a.Y - b.Y) < 1e-10;

    /// <summary>
    /// Computes Origin + p.X·AxisX + p.Y·AxisY. For example, p (2,3) with origin (0,0,5) and unit
    /// X/Y axes gives (2,3,5).
    /// </summary>
    internal Pnt LocalPoint(Pnt2d p) => new(
        Origin.X + AxisX.X * p.X + AxisY.X * p.Y,
        Origin.Y + AxisX.Y * p.X + AxisY.Y * p.Y,
        Origin.Z + AxisX.Z * p.X + AxisY.Z * p.Y);

    public bool Equals(ReliefPolishingPlane? other) =>
        ReferenceEquals(this, other) ||
        (other is not null &&
         SourceLayerNumber == other.SourceLayerNumber &&
         SourceWorldHeightMm.Equals(other.SourceWorldHeightMm) &&
         Origin.Equals(other.Origin) &&
         AxisX.Equals(other.AxisX) &&
         AxisY.Equals(other.AxisY) &&
         Contours.Count == other.Contours.Count &&
         Contours.Select((row, index) => row.SequenceEqual(other.Contours[index])).All(v => v));

    public override bool Equals(object? obj) => obj is ReliefPolishingPlane other && Equals(other);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(SourceLayerNumber);
        hash.Add(SourceWorldHeightMm);
        hash.Add(Origin);
        hash.Add(AxisX);
        hash.Add(AxisY);
        foreach (var row in Contours)
        {
            // Adding each contour's count makes the same points split differently across contours
            // feed different input to the hash.
            hash.Add(row.Count);
            foreach (var point in row)
            {
                hash.Add(point);
            }
        }
        return hash.ToHashCode();
    }
}

public sealed record ReliefPolishingCurve
{
    /// <summary>
    /// A `with` copy keeps this Id, because the initializer runs only for new instances.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = "抛光";
    public bool Enabled { get; init; } = true;
    public bool ProjectToModel { get; init; }
    public int StageInterval { get; init; }
    public bool FinishPass { get; init; } = true;
    public ReliefPolishingPlane? Plane { get; init; }
    public ObjectEngravingValues Parameters { get; init; } = new(1000d, 75d, 30d, 1, 1, 1, 0.1, true, true, true, ObjectProcessField.None);
    public int PenIndex { get; init; } = -1;
    public ReliefFillPattern FillPattern { get; init; }
    public double HatchMm { get; init; } = 0.05;
    public double AngleDeg { get; init; }
    public double AutoConnectMm { get; init; }
    public double SpotSizeMm { get; init; } = 0.05;
    /// <summary>
    /// Read-only; it mirrors Parameters, so changing passes means replacing Parameters.
    /// </summary>
    public int Passes => Parameters.Passes;
}
