// Stand-in for ACadSharp's CSMath (not served by any registry): the vector, 4x4 matrix and
// transform members TELVIBEX.Exchange calls.
namespace CSMath
{
    public readonly struct XYZ : IEquatable<XYZ>
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static XYZ Zero => new(0, 0, 0);
        public static XYZ AxisX => new(1, 0, 0);
        public static XYZ AxisY => new(0, 1, 0);
        public static XYZ AxisZ => new(0, 0, 1);

        public static XYZ operator +(XYZ a, XYZ b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator *(XYZ a, double s) => new(a.X * s, a.Y * s, a.Z * s);
        public static XYZ operator *(double s, XYZ a) => a * s;

        public static XYZ Cross(XYZ a, XYZ b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        public XYZ Normalize()
        {
            double length = Math.Sqrt(X * X + Y * Y + Z * Z);
            return length == 0 ? this : this * (1.0 / length);
        }

        public bool Equals(XYZ other) => X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object? obj) => obj is XYZ other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
    }

    /// <summary>Row-major 4x4 matrix acting on column vectors.</summary>
    public readonly struct Matrix4
    {
        private readonly double[] _m;

        public Matrix4(double[] values)
        {
            if (values.Length != 16) throw new ArgumentException("A 4x4 matrix needs 16 values.", nameof(values));
            _m = (double[])values.Clone();
        }

        public double this[int row, int column] => (_m ?? Identity._m)[row * 4 + column];

        public static Matrix4 Identity => new([1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1]);

        public static Matrix4 operator *(Matrix4 a, Matrix4 b)
        {
            var r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    double sum = 0;
                    for (int k = 0; k < 4; k++) sum += a[i, k] * b[k, j];
                    r[i * 4 + j] = sum;
                }
            return new Matrix4(r);
        }

        /// <summary>
        /// The object coordinate system of an entity with this extrusion normal (the DXF
        /// arbitrary-axis rule: X from the world Y or Z axis crossed with the normal).
        /// </summary>
        public static Matrix4 GetArbitraryAxis(XYZ normal)
        {
            var n = normal.Equals(XYZ.Zero) ? XYZ.AxisZ : normal.Normalize();
            const double limit = 1.0 / 64.0;
            var ax = Math.Abs(n.X) < limit && Math.Abs(n.Y) < limit
                ? XYZ.Cross(XYZ.AxisY, n).Normalize()
                : XYZ.Cross(XYZ.AxisZ, n).Normalize();
            var ay = XYZ.Cross(n, ax).Normalize();
            return new Matrix4([ax.X, ay.X, n.X, 0, ax.Y, ay.Y, n.Y, 0, ax.Z, ay.Z, n.Z, 0, 0, 0, 0, 1]);
        }
    }

    public sealed class Transform
    {
        public Transform(Matrix4 matrix) => Matrix = matrix;

        public Matrix4 Matrix { get; }

        public static Transform CreateTranslation(XYZ offset) =>
            new(new Matrix4([1, 0, 0, offset.X, 0, 1, 0, offset.Y, 0, 0, 1, offset.Z, 0, 0, 0, 1]));

        public static Transform CreateScaling(XYZ scale) =>
            new(new Matrix4([scale.X, 0, 0, 0, 0, scale.Y, 0, 0, 0, 0, scale.Z, 0, 0, 0, 0, 1]));

        /// <summary>Rotation by angle (radians, right-handed) about axis.</summary>
        public static Transform CreateRotation(XYZ axis, double angle)
        {
            var u = axis.Normalize();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            return new(new Matrix4([
                t * u.X * u.X + c, t * u.X * u.Y - s * u.Z, t * u.X * u.Z + s * u.Y, 0,
                t * u.X * u.Y + s * u.Z, t * u.Y * u.Y + c, t * u.Y * u.Z - s * u.X, 0,
                t * u.X * u.Z - s * u.Y, t * u.Y * u.Z + s * u.X, t * u.Z * u.Z + c, 0,
                0, 0, 0, 1]));
        }

        /// <summary>Maps a point (with translation) or, when asPoint is false, a direction.</summary>
        public XYZ ApplyTransform(XYZ value, bool asPoint = true)
        {
            double w = asPoint ? 1 : 0;
            var m = Matrix;
            return new XYZ(
                m[0, 0] * value.X + m[0, 1] * value.Y + m[0, 2] * value.Z + m[0, 3] * w,
                m[1, 0] * value.X + m[1, 1] * value.Y + m[1, 2] * value.Z + m[1, 3] * w,
                m[2, 0] * value.X + m[2, 1] * value.Y + m[2, 2] * value.Z + m[2, 3] * w);
        }
    }
}
