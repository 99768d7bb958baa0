/*
 * Wraps a native rectangular grid pointer as an Aspect_RectangularGrid and forwards its display
 * size and offset to native code.
 */
namespace TELVIBEX.Occt
{
    public sealed unsafe class V3d_RectangularGrid : Aspect_RectangularGrid
    {
        public V3d_RectangularGrid(global::V3d_RectangularGrid* nativeInstance) : base((global::Aspect_RectangularGrid*)nativeInstance)
        {
        }

        public global::V3d_RectangularGrid* NativeInstance {
            get {
                return (global::V3d_RectangularGrid*)_NativeInstance;
            }
        }

        /// <summary>
        /// Passes XSize, YSize and OffSet through in that order, with no range checks on the
        /// managed side.
        /// </summary>
        public void SetGraphicValues(double XSize, double YSize, double OffSet)
        {
            Module1.arst((global::V3d_RectangularGrid*)(_NativeInstance), XSize, YSize, OffSet);
            System.GC.KeepAlive(this);
        }

        public static V3d_RectangularGrid CreateDowncasted(global::V3d_RectangularGrid* instance)
        {
            return new V3d_RectangularGrid(instance);
        }

    }
}
