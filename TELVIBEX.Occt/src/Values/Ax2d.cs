namespace TELVIBEX.Occt
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// An axis in the plane, laid out as the native gp_Ax2d: location then direction (32 bytes).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Ax2d
    {
        public Pnt2d Location;
        public Dir2d Direction;

        public Ax2d(Pnt2d location, Dir2d direction)
        {
            Location = location;
            Direction = direction;
        }

        public static Ax2d OX => new Ax2d(Pnt2d.Origin, Dir2d.DX);

        /// <summary>This axis turned by angle (radians, counter-clockwise) about center.</summary>
        public Ax2d Rotated(Pnt2d center, double angle)
        {
            double c = System.Math.Cos(angle), s = System.Math.Sin(angle);
            return new Ax2d(Location.Rotated(center, angle),
                new Dir2d(c * Direction.X - s * Direction.Y, s * Direction.X + c * Direction.Y));
        }

        public Ax2d Translated(Vec2d v) => new Ax2d(Location.Translated(v), Direction);
    }
}
