/*
 * Reads 2D boxes out of a native array by index and wraps each native item in a new Bnd_Box2d. The
 * nested Iterator holds a native handle pointer and passes an ownership flag to its base.
 */
namespace TELVIBEX.Occt;


public sealed unsafe partial class Bnd_Array1OfBox2d : NativeBox2dArrayBase, IBndBox2dList
{
    /// <summary>
    /// The item at theIndex, read through the native collection.
    /// </summary>
    public unsafe Bnd_Box2d Value(int theIndex)
    {
        var __item = Module1.Bnd_Array1OfBox2d_Value(_NativeInstance, theIndex);
        // Keeps this wrapper reachable until the native call has returned.
        GC.KeepAlive(this);
        return __item == null ? null : new Bnd_Box2d(__item);
    }

    public sealed class Iterator : NativeBox2dArrayHandleBase
    {
        public unsafe Iterator(BndBox2dArrayHandleNative* nativeInstance) : base(nativeInstance, false)
        {
        }
        
        public unsafe Iterator(BndBox2dArrayHandleNative* nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
        {
        }
        
        public unsafe BndBox2dArrayHandleNative* NativeInstance { get => _NativeInstance; }
    }
}
