/*
 * Wraps a native closed-surface polygon pointer in a managed object; the pointer is kept in the
 * base class, so inherited members act on the same native object.
 */
namespace TELVIBEX.Occt
{
    /// <summary>
    /// A polygon on a surface and the shape it reference.
    /// </summary>
    public sealed unsafe class BRep_PolygonOnClosedSurface : BRep_PolygonOnSurface
    {
        public BRep_PolygonOnClosedSurface(global::BRep_PolygonOnClosedSurface* nativeInstance) : base((global::BRep_PolygonOnSurface*)nativeInstance)
        {
        }

        /// <summary>
        /// Recovers the typed pointer by casting back the pointer the constructor stored.
        /// </summary>
        public global::BRep_PolygonOnClosedSurface* NativeInstance {
            get {
                return (global::BRep_PolygonOnClosedSurface*)_NativeInstance;
            }
        }

        public static BRep_PolygonOnClosedSurface CreateDowncasted(global::BRep_PolygonOnClosedSurface* instance)
        {
            return new BRep_PolygonOnClosedSurface(instance);
        }

    }
}
