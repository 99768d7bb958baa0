/*
 * Declares an iterator wrapper for a shape list, built from a raw native resource pointer.
 */
namespace TELVIBEX.Occt;

public sealed unsafe partial class BRepExtrema_ShapeList : ShapeListBase, ITopoDSShapeList
{
    public sealed unsafe class Iterator : ResourceBase
    {
        /// <summary>
        /// Passes false, so this wrapper does not own the native resource.
        /// </summary>
        public Iterator(NativeResource* nativeInstance) : base(nativeInstance, false)
        {
        }

        public Iterator(NativeResource* nativeInstance, bool ownsNativeInstance) : base(
            nativeInstance, ownsNativeInstance)
        {
        }

        public NativeResource* NativeInstance => _NativeInstance;
    }
}
