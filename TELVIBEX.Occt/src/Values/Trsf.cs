namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// A rigid transformation with a uniform scale, laid out as the native gp_Trsf: scale factor,
    /// form, 3x3 matrix and translation (112 bytes). A point p maps to scale * matrix * p +
    /// translation; the matrix stays orthogonal and mirrors through a plane keep it a rotation by
    /// taking a scale of -1. default(Trsf) is the identity, as new Trsf() is.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Trsf
    {
        private double _scale;
        private TrsfForm _form;
        private Mat3 _matrix;
        private XYZ _loc;

        public Trsf()
        {
            _scale = 1;
            _matrix = Mat3.Identity;
        }

        public Trsf(Vec translation) : this()
        {
            SetTranslation(translation);
        }

        public Trsf(Quaternion rotation) : this()
        {
            SetRotation(rotation);
        }

        /// <summary>Turns by rotation, then moves by translation.</summary>
        public Trsf(Quaternion rotation, Vec translation) : this()
        {
            SetRotation(rotation);
            SetTranslationPart(translation);
        }

        /// <summary>Rotation by angle (radians) about axis.</summary>
        public Trsf(Ax1 axis, double angle) : this()
        {
            SetRotation(axis, angle);
        }

        /// <summary>Translation from p1 to p2.</summary>
        public Trsf(Pnt p1, Pnt p2) : this()
        {
            SetTranslation(p1, p2);
        }

        /// <summary>See SetTransformation(from, to).</summary>
        public Trsf(Ax3 from, Ax3 to) : this()
        {
            SetTransformation(from, to);
        }

        public static Trsf Identity => new Trsf();

        /// <summary>default(Trsf) has a zero scale, which no transformation has: it reads as the identity.</summary>
        private Trsf Ok => _scale == 0 ? new Trsf() : this;

        public TrsfForm Form => Ok._form;

        public double ScaleFactor() => Ok._scale;

        public Vec TranslationPart() => new Vec(Ok._loc);

        /// <summary>The rotation of the matrix part (scale and translation left out).</summary>
        public Quaternion GetRotation() => Quaternion.FromMatrix(Ok._matrix);

        /// <summary>
        /// The coefficient at row r and column c (both from 1) of the 3x4 matrix: the scaled
        /// 3x3 part in columns 1 to 3 and the translation in column 4.
        /// </summary>
        public double Value(int r, int c)
        {
            if (r < 1 || r > 3 || c < 1 || c > 4)
                throw new ArgumentOutOfRangeException(nameof(r));
            var t = Ok;
            if (c == 4)
                return r == 1 ? t._loc.X : r == 2 ? t._loc.Y : t._loc.Z;
            return t._scale * t._matrix[r - 1, c - 1];
        }

        public void SetTranslation(Vec v)
        {
            this = new Trsf();
            _loc = v.Coord;
            _form = TrsfForm.Translation;
        }

        public void SetTranslation(Pnt p1, Pnt p2) => SetTranslation(new Vec(p1, p2));

        /// <summary>Replaces the translation, keeping the rest.</summary>
        public void SetTranslationPart(Vec v)
        {
            this = Ok;
            _loc = v.Coord;
            bool none = v.SquareMagnitude() == 0;
            if (_form == TrsfForm.Identity || _form == TrsfForm.Translation)
                _form = none ? TrsfForm.Identity : TrsfForm.Translation;
            else if (!none)
                _form = TrsfForm.CompoundTrsf;
        }

        /// <summary>Rotation by angle (radians) about axis, counter-clockwise seen from the axis' tip.</summary>
        public void SetRotation(Ax1 axis, double angle)
        {
            this = new Trsf();
            _matrix = Mat3.Rotation(axis.Direction.Coord, angle);
            _loc = axis.Location.Coord - _matrix.Apply(axis.Location.Coord);
            _form = TrsfForm.Rotation;
        }

        public void SetRotation(Quaternion q)
        {
            this = new Trsf();
            _matrix = q.Matrix();
            _form = TrsfForm.Rotation;
        }

        /// <summary>
        /// Sets the 3x4 matrix row by row, the translation in the fourth column. The 3x3 part is
        /// taken as an orthogonal matrix times the scale factor, the cube root of its determinant.
        /// </summary>
        public void SetValues(double a11, double a12, double a13, double a14,
                              double a21, double a22, double a23, double a24,
                              double a31, double a32, double a33, double a34)
        {
            var m = Mat3.FromRows(new XYZ(a11, a12, a13), new XYZ(a21, a22, a23), new XYZ(a31, a32, a33));
            double s = Math.Cbrt(m.Row(0).Dot(m.Row(1).Crossed(m.Row(2))));
            if (s == 0)
                throw new InvalidOperationException("Trsf.SetValues: null determinant");
            this = new Trsf();
            _scale = s;
            _matrix = Mat3.FromRows(m.Row(0) * (1 / s), m.Row(1) * (1 / s), m.Row(2) * (1 / s));
            _loc = new XYZ(a14, a24, a34);
            _form = TrsfForm.CompoundTrsf;
        }

        /// <summary>Symmetry through the plane of frame a (its location and X, Y directions).</summary>
        public void SetMirror(Ax2 a)
        {
            this = new Trsf();
            var n = a.Direction.Coord;
            _scale = -1;
            _matrix = Mat3.Outer(n, 2, -1);
            _loc = n * (2 * a.Location.Coord.Dot(n));
            _form = TrsfForm.Ax2Mirror;
        }

        /// <summary>Scaling by s about p.</summary>
        public void SetScale(Pnt p, double s)
        {
            this = new Trsf();
            _scale = s;
            _loc = p.Coord * (1 - s);
            _form = TrsfForm.Scale;
        }

        /// <summary>
        /// The transformation that takes coordinates in frame from to coordinates in frame to:
        /// a point at (x, y, z) in from lands on the point at (x, y, z) in to when to is
        /// the global frame.
        /// </summary>
        public void SetTransformation(Ax3 from, Ax3 to)
        {
            this = new Trsf();
            var toGlobal = Mat3.FromRows(to.XDirection.Coord, to.YDirection.Coord, to.Direction.Coord);
            var fromLocal = Mat3.FromColumns(from.XDirection.Coord, from.YDirection.Coord, from.Direction.Coord);
            _matrix = toGlobal * fromLocal;
            _loc = toGlobal.Apply(from.Location.Coord - to.Location.Coord);
            _form = TrsfForm.CompoundTrsf;
        }

        /// <summary>The transformation from global coordinates to coordinates in frame to.</summary>
        public void SetTransformation(Ax3 to) => SetTransformation(Ax3.XOY, to);

        /// <summary>this * t: t is applied first, then this.</summary>
        public Trsf Multiplied(Trsf t)
        {
            var a = Ok;
            var b = t.Ok;
            if (b._form == TrsfForm.Identity)
                return a;
            if (a._form == TrsfForm.Identity)
                return b;
            var r = new Trsf();
            r._scale = a._scale * b._scale;
            r._matrix = a._matrix * b._matrix;
            r._loc = a.Apply(b._loc);
            r._form = a._form == TrsfForm.Translation && b._form == TrsfForm.Translation ? TrsfForm.Translation : TrsfForm.CompoundTrsf;
            return r;
        }

        public Trsf Inverted()
        {
            var t = Ok;
            var r = t;
            r._scale = 1 / t._scale;
            r._matrix = t._matrix.Transposed();
            r._loc = r._matrix.Apply(t._loc) * -r._scale;
            return r;
        }

        internal XYZ Apply(XYZ p)
        {
            var t = Ok;
            return t._matrix.Apply(p) * t._scale + t._loc;
        }

        internal XYZ ApplyVector(XYZ v)
        {
            var t = Ok;
            return t._matrix.Apply(v) * t._scale;
        }

        internal XYZ ApplyDir(XYZ v)
        {
            var t = Ok;
            var r = t._matrix.Apply(v);
            return t._scale < 0 ? r * -1 : r;
        }
    }
}
