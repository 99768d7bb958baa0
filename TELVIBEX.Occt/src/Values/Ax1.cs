namespace TELVIBEX.Occt
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// An axis in space, laid out as the native gp_Ax1: location then direction (48 bytes).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Ax1
    {
        public Pnt Location;
        public Dir Direction;

        public Ax1(Pnt location, Dir direction)
        {
            Location = location;
            Direction = direction;
        }

        public static Ax1 OZ => new Ax1(Pnt.Origin, Dir.DZ);

        public Ax1 Transformed(Trsf t) => new Ax1(Location.Transformed(t), Direction.Transformed(t));
    }
}
