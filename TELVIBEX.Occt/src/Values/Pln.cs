namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// A plane, laid out as the native gp_Pln: its frame (96 bytes). Parameters (u, v) are the
    /// coordinates along the frame's X and Y directions from its location.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Pln
    {
        private Ax3 _position;

        public Pln(Ax3 position)
        {
            _position = position;
        }

        public Pln(Pnt location, Dir normal)
        {
            _position = new Ax3(location, normal);
        }

        public static Pln XOY => new Pln(Ax3.XOY);

        public Ax3 Position => _position;

        public Ax1 Axis => _position.Axis;

        public Pnt Location => _position.Location;

        /// <summary>The rotation that turns the global axes onto the plane's frame.</summary>
        public Quaternion Rotation() => new Trsf(_position, Ax3.XOY).GetRotation();

        /// <summary>The point at parameters (u, v).</summary>
        public Pnt Value(Pnt2d uv)
        {
            var o = _position.Location.Coord;
            return new Pnt(o + _position.XDirection.Coord * uv.X + _position.YDirection.Coord * uv.Y);
        }

        /// <summary>The parameters of p's projection onto the plane.</summary>
        public Pnt2d Parameters(Pnt p)
        {
            Parameters(p, out double u, out double v);
            return new Pnt2d(u, v);
        }

        public void Parameters(Pnt p, out double u, out double v)
        {
            var d = p.Coord - _position.Location.Coord;
            u = d.Dot(_position.XDirection.Coord);
            v = d.Dot(_position.YDirection.Coord);
        }

        /// <summary>The distance from p to the plane.</summary>
        public double Distance(Pnt p) => Math.Abs((p.Coord - _position.Location.Coord).Dot(_position.Direction.Coord));

        public static bool operator ==(Pln a, Pln b) => a._position == b._position;

        public static bool operator !=(Pln a, Pln b) => !(a == b);

        public override bool Equals(object obj) => obj is Pln o && this == o;

        public override int GetHashCode() => _position.GetHashCode();
    }
}
