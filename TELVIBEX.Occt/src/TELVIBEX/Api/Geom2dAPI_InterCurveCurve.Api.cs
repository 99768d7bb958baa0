/*
 * Wraps a native 2D curve-curve intersection. The constructor runs the intersection natively on
 * the two curves' handles with the tolerance, NbPoints and Point read the results, and Dispose or
 * the finalizer frees the native object. GC.KeepAlive after each native call keeps the wrapper,
 * and so its finalizer, from running while the call still uses the pointer.
 */
using System;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// The intersection points of two 2D curves, found within the tolerance on construction.
    /// </summary>
    public sealed unsafe class Geom2dAPI_InterCurveCurve : IDisposable
    {
        private void* _NativeInstance;

        public Geom2dAPI_InterCurveCurve(Geom2d_Curve C1, Geom2d_Curve C2, double Tol = 1.0e-6)
        {
            _NativeInstance = Module1.Geom2dAPI_InterCurveCurve_New(C1.NativeInstance, C2.NativeInstance, Tol);
            GC.KeepAlive(C1);
            GC.KeepAlive(C2);
        }

        /// <summary>
        /// The finalizer reuses Dispose, so the release path is the same whether or not the caller
        /// disposed.
        /// </summary>
        ~Geom2dAPI_InterCurveCurve() => Dispose();

        public int NbPoints()
        {
            int count = Module1.Geom2dAPI_InterCurveCurve_NbPoints(_NativeInstance);
            GC.KeepAlive(this);
            return count;
        }

        /// <summary>
        /// The intersection point Index, for Index in 1..NbPoints().
        /// </summary>
        public Pnt2d Point(int Index)
        {
            // Indices are 1-based; for example, with 2 points only 1 and 2 pass, and 0 or 3 throw.
            if (Index < 1 || Index > NbPoints()) throw new ArgumentOutOfRangeException(nameof(Index));
            double* xy = stackalloc double[2];
            Module1.Geom2dAPI_InterCurveCurve_Point(_NativeInstance, Index, xy);
            GC.KeepAlive(this);
            return new Pnt2d(xy[0], xy[1]);
        }

        public void Dispose()
        {
            if (_NativeInstance != null)
            {
                Module1.Geom2dAPI_InterCurveCurve_Delete(_NativeInstance);
                // Clearing the pointer turns any later Dispose into a no-op instead of a second
                // native delete.
                _NativeInstance = null;
            }
            GC.SuppressFinalize(this);
        }
    }
}
