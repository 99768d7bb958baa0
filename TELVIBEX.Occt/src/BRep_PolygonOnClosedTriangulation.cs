/*
 * Wraps a native closed-triangulation polygon pointer as a managed BRep_PolygonOnTriangulation, so
 * base and derived members share one stored pointer.
 */
namespace TELVIBEX.Occt
{
    /// <summary>
    /// A polygon on a triangulation and the shape it reference.
    /// </summary>
    public sealed unsafe class BRep_PolygonOnClosedTriangulation : BRep_PolygonOnTriangulation
    {
        public BRep_PolygonOnClosedTriangulation(global::BRep_PolygonOnClosedTriangulation* nativeInstance) : base((global::BRep_PolygonOnTriangulation*)nativeInstance)
        {
        }

        public global::BRep_PolygonOnClosedTriangulation* NativeInstance {
            get {
                return (global::BRep_PolygonOnClosedTriangulation*)_NativeInstance;
            }
        }

        /// <summary>
        /// Builds a new wrapper on each call, so two calls with one pointer give two distinct
        /// managed objects around the same native instance.
        /// </summary>
        public static BRep_PolygonOnClosedTriangulation CreateDowncasted(global::BRep_PolygonOnClosedTriangulation* instance)
        {
            return new BRep_PolygonOnClosedTriangulation(instance);
        }

    }
}
