namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// A right-handed frame, laid out as the native gp_Ax2: the main axis (location, direction),
    /// then the Y and X directions (96 bytes).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Ax2
    {
        private Ax1 _axis;
        private Dir _yDirection;
        private Dir _xDirection;

        /// <summary>The global frame: origin, main direction Z, X direction X.</summary>
        public Ax2() : this(Pnt.Origin, Dir.DZ, Dir.DX)
        {
        }

        /// <summary>A frame whose X direction is xDirection projected onto the plane normal to n.</summary>
        public Ax2(Pnt location, Dir n, Dir xDirection)
        {
            _axis = new Ax1(location, n);
            _xDirection = new Dir(n.Coord.Crossed(xDirection.Coord).Crossed(n.Coord));
            _yDirection = new Dir(n.Coord.Crossed(_xDirection.Coord));
        }

        /// <summary>A frame whose X direction is chosen perpendicular to n.</summary>
        public Ax2(Pnt location, Dir n) : this(location, n, PerpendicularTo(n))
        {
        }

        public static Ax2 ZOX => new Ax2(Pnt.Origin, Dir.DY, Dir.DZ);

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
        /// A direction perpendicular to n, made from the coordinate axis n is least aligned with:
        /// for n = Z it is X, for n = X it is Z, for n = Y it is X.
        /// </summary>
        internal static Dir PerpendicularTo(Dir n)
        {
            double a = Math.Abs(n.X), b = Math.Abs(n.Y), c = Math.Abs(n.Z);
            if (b <= a && b <= c)
                return a > c ? new Dir(-n.Z, 0, n.X) : new Dir(n.Z, 0, -n.X);
            if (a <= b && a <= c)
                return b > c ? new Dir(0, -n.Z, n.Y) : new Dir(0, n.Z, -n.Y);
            return a > b ? new Dir(-n.Y, n.X, 0) : new Dir(n.Y, -n.X, 0);
        }
    }
}
