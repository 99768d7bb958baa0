namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// A rigid transformation of the plane, laid out as the native gp_Trsf2d: scale factor, form,
    /// 2x2 matrix and translation (64 bytes). default(Trsf2d) is the identity, as new Trsf2d() is.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Trsf2d
    {
        private double _scale;
        private TrsfForm _form;
        private double _m11, _m12, _m21, _m22;
        private XY _loc;

        public Trsf2d()
        {
            _scale = 1;
            _m11 = _m22 = 1;
        }

        /// <summary>Rotation by angle (radians, counter-clockwise) about p.</summary>
        public void SetRotation(Pnt2d p, double angle)
        {
            this = new Trsf2d();
            double c = Math.Cos(angle), s = Math.Sin(angle);
            _m11 = c; _m12 = -s; _m21 = s; _m22 = c;
            _loc = new XY(p.X - (c * p.X - s * p.Y), p.Y - (s * p.X + c * p.Y));
            _form = TrsfForm.Rotation;
        }

        public void SetTranslation(Vec2d v)
        {
            this = new Trsf2d();
            _loc = new XY(v.X, v.Y);
            _form = TrsfForm.Translation;
        }
    }
}
