namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// A unit vector, laid out as the native gp_Dir (three doubles, 24 bytes). Construction
    /// normalises; a null vector throws.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Dir
    {
        public double X;
        public double Y;
        public double Z;

        public Dir(double x, double y, double z)
        {
            double m = Math.Sqrt(x * x + y * y + z * z);
            if (m == 0)
                throw new InvalidOperationException("Dir: null vector");
            X = x / m;
            Y = y / m;
            Z = z / m;
        }

        public Dir(Vec v) : this(v.X, v.Y, v.Z)
        {
        }

        internal Dir(XYZ coord) : this(coord.X, coord.Y, coord.Z)
        {
        }

        public static Dir DX => new Dir(1, 0, 0);

        public static Dir DY => new Dir(0, 1, 0);

        public static Dir DZ => new Dir(0, 0, 1);

        public XYZ Coord => new XYZ(X, Y, Z);

        public XYZ ToXYZ() => Coord;

        public Vec ToVec() => new Vec(X, Y, Z);

        public Vec ToVec(double length) => new Vec(X * length, Y * length, Z * length);

        public double Dot(Dir o) => X * o.X + Y * o.Y + Z * o.Z;

        public Dir Crossed(Dir o) => new Dir(Coord.Crossed(o.Coord));

        public Dir Reversed() => new Dir { X = -X, Y = -Y, Z = -Z };

        /// <summary>The angle between the two directions in [0, PI].</summary>
        public double Angle(Dir o) => Math.Atan2(Coord.Crossed(o.Coord).Modulus(), Dot(o));

        /// <summary>This direction turned by angle (radians) about the axis' direction.</summary>
        public Dir Rotated(Ax1 axis, double angle)
        {
            var t = new Trsf();
            t.SetRotation(axis, angle);
            return Transformed(t);
        }

        public Dir Transformed(Trsf t) => new Dir(t.ApplyDir(Coord));

        public void Transform(Trsf t) => this = Transformed(t);
    }
}
