namespace TELVIBEX.Occt
{
    /// <summary>
    /// <para>this class implements methods to find extremum distance  between a point and a curve. These projections are used to find out the 2d points on a curve which are closest to a given 2d point. </para>
    /// </summary>
    public sealed unsafe partial class Geom2dAPI_ProjectPointOnCurve : global::TELVIBEX.Occt.ProjectPointOnCurveHandle
    {
        /// <summary>
        /// Borrowing overload: this wrapper never frees the projection object.
        /// </summary>
        internal Geom2dAPI_ProjectPointOnCurve(global::Geom2dAPI_ProjectPointOnCurve* nativeInstance):base((global::Geom2dAPI_ProjectPointOnCurve*)nativeInstance, false)
        {
        }
        
        /// <summary>
        /// Owning overload: the bool's value is ignored, and the object is freed on Dispose or
        /// finalization.
        /// </summary>
        internal Geom2dAPI_ProjectPointOnCurve(global::Geom2dAPI_ProjectPointOnCurve* nativeInstance, bool ignored):base((global::Geom2dAPI_ProjectPointOnCurve*)nativeInstance, true)
        {
        }
        internal  global::Geom2dAPI_ProjectPointOnCurve* NativeInstance
        {
            get
            {
                return (global::Geom2dAPI_ProjectPointOnCurve*)_NativeInstance;
            }
        }
        
        /// <summary>
        /// <para>Returns the number of extrema computed by this algorithm. Note that if this algorithm   has been initialized with   a curve, this function returns 0. </para>
        /// </summary>
        public int NbPoints()
        {
            // Upper bound for the Index of Parameter and Distance. A result of 0 leaves no valid
            // index.
            int __ret = Module1.anst(_NativeInstance);
            System.GC.KeepAlive(this);
            return __ret;
        }
        /// <summary>
        /// <para>Returns the values U of the parameter on the curve of the Nth  projection of this projection algorithm. </para>
        /// <para>Exceptions </para>
        /// <para>Standard_OutOfRange if N is less than  1 or greater than the number of extremum distances computed by this algorithm. </para>
        /// </summary>
        public double Parameter(int Index)
        {
            // Index is 1-based and valid from 1 to NbPoints(). For example, with 3 extrema the
            // valid indices are 1, 2 and 3. Any other value raises the native out-of-range error.
            double __ret = Module1.ansr(_NativeInstance, Index);
            System.GC.KeepAlive(this);
            return __ret;
        }
        /// <summary>
        /// <para>Returns the distance between  the point and the Nth      projection. </para>
        /// <para>Exceptions </para>
        /// <para>Standard_OutOfRange if N is less than  1 or greater than the number of extremum distances computed by this algorithm. </para>
        /// </summary>
        public double Distance(int Index)
        {
            // Same index rule as Parameter. A given Index selects the matching parameter and
            // distance pair.
            double __ret = Module1.ansq(_NativeInstance, Index);
            System.GC.KeepAlive(this);
            return __ret;
        }
        /// <summary>
        /// <para>Returns the parameter on the curve of the lower distance   computed by this algorithm. This distance represents   the shortest distance between the point and any point on the curve. </para>
        /// <para>Raises NotDone if the distance is not found. </para>
        /// </summary>
        public double LowerDistanceParameter()
        {
            // Raises NotDone when no distance was found.
            double __ret = Module1.anso(_NativeInstance);
            System.GC.KeepAlive(this);
            return __ret;
        }
        /// <summary>
        /// <para>Returns the distance corresponding to LowerDistanceParameter </para>
        /// </summary>
        public double LowerDistance()
        {
            // Pairs with LowerDistanceParameter; both values describe the same closest point.
            double __ret = Module1.ansn(_NativeInstance);
            System.GC.KeepAlive(this);
            return __ret;
        }
        
    }
}
