namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// A rotation as a quaternion, laid out as the native gp_Quaternion: x, y, z, w (32 bytes).
    /// new Quaternion() is the identity.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public partial struct Quaternion
    {
        public double X;
        public double Y;
        public double Z;
        public double W;

        public Quaternion()
        {
            W = 1;
        }

        internal Quaternion(double x, double y, double z, double w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        /// <summary>Rotation by angle (radians) about axis, counter-clockwise seen from its tip.</summary>
        public Quaternion(Vec axis, double angle)
        {
            double m = axis.Magnitude();
            if (m == 0)
                throw new InvalidOperationException("Quaternion: null axis");
            double s = Math.Sin(angle / 2) / m;
            X = axis.X * s;
            Y = axis.Y * s;
            Z = axis.Z * s;
            W = Math.Cos(angle / 2);
        }

        public static Quaternion Identity => new Quaternion();

        /// <summary>this * q: the rotation q first, then this.</summary>
        public Quaternion Multiplied(Quaternion q) => new Quaternion(
            W * q.X + X * q.W + Y * q.Z - Z * q.Y,
            W * q.Y - X * q.Z + Y * q.W + Z * q.X,
            W * q.Z + X * q.Y - Y * q.X + Z * q.W,
            W * q.W - X * q.X - Y * q.Y - Z * q.Z);

        public static Quaternion operator *(Quaternion a, Quaternion b) => a.Multiplied(b);

        /// <summary>True when the components agree to 1e-15 (q and -q, the same rotation, differ).</summary>
        public bool IsEqual(Quaternion q) =>
            Math.Abs(X - q.X) <= 1e-15 && Math.Abs(Y - q.Y) <= 1e-15 && Math.Abs(Z - q.Z) <= 1e-15 && Math.Abs(W - q.W) <= 1e-15;

        /// <summary>The frame at origin whose axes are the global ones turned by this rotation.</summary>
        public Ax3 ToAx3(Pnt origin)
        {
            var m = Matrix();
            return new Ax3(origin, new Dir(m.Column(2)), new Dir(m.Column(0)));
        }

        /// <summary>
        /// Sets this to the rotation made of three turns in the order of sequence: intrinsic
        /// sequences turn about the axes as already turned (Intrinsic_ZYX: a about Z, then b about
        /// the new Y, then c about the newest X), extrinsic ones about the fixed axes (a about the
        /// first, then b, then c). YawPitchRoll is Intrinsic_ZYX.
        /// </summary>
        public void SetEulerAngles(EulerSequence sequence, double a, double b, double c)
        {
            var (i, j, k, intrinsic) = Axes(sequence);
            this = intrinsic
                ? AxisTurn(i, a).Multiplied(AxisTurn(j, b)).Multiplied(AxisTurn(k, c))
                : AxisTurn(k, c).Multiplied(AxisTurn(j, b)).Multiplied(AxisTurn(i, a));
        }

        /// <summary>The three angles SetEulerAngles takes for this rotation; b lies in [-PI/2, PI/2].</summary>
        public void GetEulerAngles(EulerSequence sequence, ref double a, ref double b, ref double c)
        {
            var (i, j, k, intrinsic) = Axes(sequence);
            var m = Matrix();
            if (!intrinsic)
            {
                // Turns about fixed axes i, j, k are turns about moving axes k, j, i in reverse.
                (i, k) = (k, i);
            }
            double s = (j - i + 3) % 3 == 1 ? 1 : -1;
            double second = Math.Asin(Math.Clamp(s * m[i, k], -1, 1));
            double first, third;
            if (Math.Abs(m[i, k]) < 1 - 1e-12)
            {
                first = Math.Atan2(-s * m[j, k], m[k, k]);
                third = Math.Atan2(-s * m[i, j], m[i, i]);
            }
            else
            {
                // Gimbal lock: the first and third turns share one axis, the third is put to 0.
                first = Math.Atan2(s * m[k, j], m[j, j]);
                third = 0;
            }
            if (intrinsic)
                (a, b, c) = (first, second, third);
            else
                (a, b, c) = (third, second, first);
        }

        private static (int, int, int, bool) Axes(EulerSequence sequence)
        {
            if (sequence == EulerSequence.YawPitchRoll)
                sequence = EulerSequence.Intrinsic_ZYX;
            int n = (int)sequence - (int)EulerSequence.Extrinsic_XYZ;
            if (n < 0 || n >= 12)
                throw new NotSupportedException("Euler sequence " + sequence);
            // XYZ, XZY, YZX, YXZ, ZXY, ZYX: extrinsic first, then intrinsic.
            var orders = new[] { (0, 1, 2), (0, 2, 1), (1, 2, 0), (1, 0, 2), (2, 0, 1), (2, 1, 0) };
            var (i, j, k) = orders[n % 6];
            return (i, j, k, n >= 6);
        }

        private static Quaternion AxisTurn(int axis, double angle) =>
            new Quaternion(new Vec(axis == 0 ? 1 : 0, axis == 1 ? 1 : 0, axis == 2 ? 1 : 0), angle);

        /// <summary>The rotation matrix of this quaternion (it need not be of unit length).</summary>
        internal Mat3 Matrix()
        {
            double n = X * X + Y * Y + Z * Z + W * W;
            double s = n == 0 ? 0 : 2 / n;
            double xx = X * X * s, yy = Y * Y * s, zz = Z * Z * s;
            double xy = X * Y * s, xz = X * Z * s, yz = Y * Z * s;
            double wx = W * X * s, wy = W * Y * s, wz = W * Z * s;
            return new Mat3
            {
                M11 = 1 - yy - zz, M12 = xy - wz, M13 = xz + wy,
                M21 = xy + wz, M22 = 1 - xx - zz, M23 = yz - wx,
                M31 = xz - wy, M32 = yz + wx, M33 = 1 - xx - yy,
            };
        }

        /// <summary>The unit quaternion of a rotation matrix.</summary>
        internal static Quaternion FromMatrix(Mat3 m)
        {
            double t = m.M11 + m.M22 + m.M33;
            if (t > 0)
            {
                double s = Math.Sqrt(t + 1) * 2;
                return new Quaternion((m.M32 - m.M23) / s, (m.M13 - m.M31) / s, (m.M21 - m.M12) / s, s / 4);
            }
            if (m.M11 >= m.M22 && m.M11 >= m.M33)
            {
                double s = Math.Sqrt(1 + m.M11 - m.M22 - m.M33) * 2;
                return new Quaternion(s / 4, (m.M12 + m.M21) / s, (m.M13 + m.M31) / s, (m.M32 - m.M23) / s);
            }
            if (m.M22 >= m.M33)
            {
                double s = Math.Sqrt(1 + m.M22 - m.M11 - m.M33) * 2;
                return new Quaternion((m.M12 + m.M21) / s, s / 4, (m.M23 + m.M32) / s, (m.M13 - m.M31) / s);
            }
            double s3 = Math.Sqrt(1 + m.M33 - m.M11 - m.M22) * 2;
            return new Quaternion((m.M13 + m.M31) / s3, (m.M23 + m.M32) / s3, s3 / 4, (m.M21 - m.M12) / s3);
        }
    }
}
