/*
 * Wraps a native circular grid pointer so it can be used as an Aspect_CircularGrid, and adds a
 * call that sets its display radius and offset.
 */
namespace TELVIBEX.Occt
{
    public sealed unsafe class V3d_CircularGrid : Aspect_CircularGrid
    {
        public V3d_CircularGrid(global::V3d_CircularGrid* nativeInstance) : base((global::Aspect_CircularGrid*)nativeInstance)
        {
        }

        public global::V3d_CircularGrid* NativeInstance {
            get {
                return (global::V3d_CircularGrid*)_NativeInstance;
            }
        }

        public void SetGraphicValues(double Radius, double OffSet)
        {
            Module1.artb((global::V3d_CircularGrid*)(_NativeInstance), Radius, OffSet);
            // Keeps this wrapper reachable until the native call returns, so the collector cannot
            // reclaim it while its pointer is in use.
            System.GC.KeepAlive(this);
        }

        public static V3d_CircularGrid CreateDowncasted(global::V3d_CircularGrid* instance)
        {
            return new V3d_CircularGrid(instance);
        }

    }
}
