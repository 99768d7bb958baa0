namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// A frame that may be right- or left-handed, laid out as the native gp_Ax3: the main axis
    /// (location, direction), then the Y and X directions (96 bytes).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Ax3
    {
        private Ax1 _axis;
        private Dir _yDirection;
        private Dir _xDirection;

        /// <summary>A right-handed frame whose X direction is xDirection projected onto the plane normal to n.</summary>
        public Ax3(Pnt location, Dir n, Dir xDirection) : this(new Ax2(location, n, xDirection))
        {
        }

        /// <summary>A right-handed frame whose X direction is chosen perpendicular to n.</summary>
        public Ax3(Pnt location, Dir n) : this(new Ax2(location, n))
        {
        }

        public Ax3(Ax2 a)
        {
            _axis = a.Axis;
            _xDirection = a.XDirection;
            _yDirection = a.YDirection;
        }

        public static Ax3 XOY => new Ax3(Pnt.Origin, Dir.DZ, Dir.DX);

        public Pnt Location
        {
            get => _axis.Location;
            set => _axis.Location = value;
        }

        public Dir Direction => _axis.Direction;

        public Dir XDirection => _xDirection;

        public Dir YDirection => _yDirection;

        public Ax1 Axis => _axis;

        /// <summary>
        /// The frame moved by t: every direction is mapped on its own, so a mirror turns a
        /// right-handed frame into a left-handed one.
        /// </summary>
        public Ax3 Transformed(Trsf t)
        {
            var r = this;
            r._axis = _axis.Transformed(t);
            r._xDirection = _xDirection.Transformed(t);
            r._yDirection = _yDirection.Transformed(t);
            return r;
        }

        public static bool operator ==(Ax3 a, Ax3 b) =>
            Same(a._axis.Location.Coord, b._axis.Location.Coord) && Same(a._axis.Direction.Coord, b._axis.Direction.Coord)
            && Same(a._xDirection.Coord, b._xDirection.Coord) && Same(a._yDirection.Coord, b._yDirection.Coord);

        public static bool operator !=(Ax3 a, Ax3 b) => !(a == b);

        public override bool Equals(object obj) => obj is Ax3 o && this == o;

        public override int GetHashCode() => HashCode.Combine(_axis.Location.X, _axis.Location.Y, _axis.Location.Z, _axis.Direction.X, _axis.Direction.Y, _axis.Direction.Z);

        private static bool Same(XYZ a, XYZ b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
    }
}
