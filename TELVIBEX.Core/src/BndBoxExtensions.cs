/*
 * Reads the corners of a 3D Bnd_Box or 2D Bnd_Box2d through Get and returns the center, the
 * absolute extents or the raw min/max corners. Each method makes its own Get call, so nothing is
 * cached or shared between calls.
 */
using System;
using TELVIBEX.Occt;

namespace TELVIBEX.Core
{
    /// <summary>
    /// Extention method by <see cref="Bnd_Box"/> and <see cref="Bnd_Box2d"/>
    /// </summary>
    public static class BndBoxExtensions
    {
        public static Pnt Center(this Bnd_Box box)
        {
            // The locals need a value before they can be passed by ref; Get then overwrites all
            // six.
            double x0 = 0, y0 = 0, z0 = 0, x1 = 0, y1 = 0, z1 = 0;
            box.Get(ref x0, ref y0, ref z0, ref x1, ref y1, ref z1);
            // The center is the minimum plus half the span on each axis, for example x0 = 2 and x1
            // = 6 gives 2 + 4 / 2 = 4.
            return new Pnt(x0 + (x1 - x0) / 2, y0 + (y1 - y0) / 2, z0 + (z1 - z0) / 2);
        }

        public static (double width, double height, double depth) Extents(this Bnd_Box box)
        {
            double x0 = 0, y0 = 0, z0 = 0, x1 = 0, y1 = 0, z1 = 0;
            box.Get(ref x0, ref y0, ref z0, ref x1, ref y1, ref z1);
            // Math.Abs keeps each extent non-negative even if a corner pair comes back reversed.
            return (Math.Abs(x1 - x0), Math.Abs(y1 - y0), Math.Abs(z1 - z0));
        }

        public static (double minX, double minY, double minZ,
            double maxX, double maxY, double maxZ)
            MinMax(this Bnd_Box box)
        {
            double x0 = 0, y0 = 0, z0 = 0, x1 = 0, y1 = 0, z1 = 0;
            box.Get(ref x0, ref y0, ref z0, ref x1, ref y1, ref z1);
            // The corners are returned exactly as Get gives them, with no ordering or absolute
            // value applied.
            return (x0, y0, z0, x1, y1, z1);
        }

        public static Pnt2d Center(this Bnd_Box2d box)
        {
            double x0 = 0, y0 = 0, x1 = 0, y1 = 0;
            box.Get(ref x0, ref y0, ref x1, ref y1);
            return new Pnt2d(x0 + (x1 - x0) / 2, y0 + (y1 - y0) / 2);
        }

        public static (double width, double height) Extents(this Bnd_Box2d box)
        {
            double x0 = 0, y0 = 0, x1 = 0, y1 = 0;
            box.Get(ref x0, ref y0, ref x1, ref y1);
            return (Math.Abs(x1 - x0), Math.Abs(y1 - y0));
        }

        public static (double minX, double minY, double maxX, double maxY)
            MinMax(this Bnd_Box2d box)
        {
            double x0 = 0, y0 = 0, x1 = 0, y1 = 0;
            box.Get(ref x0, ref y0, ref x1, ref y1);
            return (x0, y0, x1, y1);
        }
    }
}
