namespace TELVIBEX.Occt
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Two coordinates, laid out as the native gp_XY (two doubles, 16 bytes).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct XY
    {
        public double X;
        public double Y;

        public XY(double x, double y)
        {
            X = x;
            Y = y;
        }

        /// <summary>Scales both coordinates in place.</summary>
        public void Multiply(double s)
        {
            X *= s;
            Y *= s;
        }
    }
}
