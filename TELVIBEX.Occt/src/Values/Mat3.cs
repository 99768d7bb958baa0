namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The 3x3 matrix inside Trsf, laid out as the native gp_Mat (nine doubles, row by row).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Mat3
    {
        public double M11, M12, M13, M21, M22, M23, M31, M32, M33;

        public static Mat3 Identity => new Mat3 { M11 = 1, M22 = 1, M33 = 1 };

        /// <summary>The matrix whose rows are r1, r2 and r3.</summary>
        public static Mat3 FromRows(XYZ r1, XYZ r2, XYZ r3) =>
            new Mat3 { M11 = r1.X, M12 = r1.Y, M13 = r1.Z, M21 = r2.X, M22 = r2.Y, M23 = r2.Z, M31 = r3.X, M32 = r3.Y, M33 = r3.Z };

        /// <summary>The matrix whose columns are c1, c2 and c3.</summary>
        public static Mat3 FromColumns(XYZ c1, XYZ c2, XYZ c3) => FromRows(c1, c2, c3).Transposed();

        /// <summary>Rotation by angle (radians) about the unit direction d, counter-clockwise seen from its tip.</summary>
        public static Mat3 Rotation(XYZ d, double angle)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            return new Mat3
            {
                M11 = t * d.X * d.X + c, M12 = t * d.X * d.Y - s * d.Z, M13 = t * d.X * d.Z + s * d.Y,
                M21 = t * d.X * d.Y + s * d.Z, M22 = t * d.Y * d.Y + c, M23 = t * d.Y * d.Z - s * d.X,
                M31 = t * d.X * d.Z - s * d.Y, M32 = t * d.Y * d.Z + s * d.X, M33 = t * d.Z * d.Z + c,
            };
        }

        /// <summary>d dᵀ scaled by k, plus the identity scaled by i.</summary>
        public static Mat3 Outer(XYZ d, double k, double i) => new Mat3
        {
            M11 = k * d.X * d.X + i, M12 = k * d.X * d.Y, M13 = k * d.X * d.Z,
            M21 = k * d.Y * d.X, M22 = k * d.Y * d.Y + i, M23 = k * d.Y * d.Z,
            M31 = k * d.Z * d.X, M32 = k * d.Z * d.Y, M33 = k * d.Z * d.Z + i,
        };

        public double this[int row, int col]
        {
            get
            {
                switch (row * 3 + col)
                {
                    case 0: return M11; case 1: return M12; case 2: return M13;
                    case 3: return M21; case 4: return M22; case 5: return M23;
                    case 6: return M31; case 7: return M32; case 8: return M33;
                    default: throw new ArgumentOutOfRangeException(nameof(row));
                }
            }
        }

        public XYZ Row(int r) => new XYZ(this[r, 0], this[r, 1], this[r, 2]);

        public XYZ Column(int c) => new XYZ(this[0, c], this[1, c], this[2, c]);

        public XYZ Apply(XYZ v) => new XYZ(Row(0).Dot(v), Row(1).Dot(v), Row(2).Dot(v));

        public Mat3 Transposed() => FromRows(Column(0), Column(1), Column(2));

        public static Mat3 operator *(Mat3 a, Mat3 b) =>
            FromRows(b.Transposed().Apply(a.Row(0)), b.Transposed().Apply(a.Row(1)), b.Transposed().Apply(a.Row(2)));
    }
}
