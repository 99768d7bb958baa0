/*
 * Reads boxes out of a native box array by index and wraps each native item in a new Bnd_Box. The
 * nested Iterator only holds a native handle pointer and an ownership flag, which it passes to its
 * base.
 */
namespace TELVIBEX.Occt;


public sealed unsafe partial class Bnd_Array1OfBox : NativeBoxArrayBase, IBndBoxList
{
    /// <summary>
    /// The item at theIndex, read through the native collection.
    /// </summary>
    public unsafe Bnd_Box Value(int theIndex)
    {
        var __item = Module1.Bnd_Array1OfBox_Value(_NativeInstance, theIndex);
        // Keeps this wrapper reachable until the native call has returned, so it cannot be
        // collected mid-call.
        GC.KeepAlive(this);
        // A null native item gives null, not an empty wrapper.
        return __item == null ? null : new Bnd_Box(__item);
    }

    public sealed class Iterator : NativeBoxArrayHandleBase
    {
        public unsafe Iterator(BndBoxArrayHandleNative* nativeInstance) : base(nativeInstance, false)
        {
        }
        
        public unsafe Iterator(BndBoxArrayHandleNative* nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
        {
        }
        
        public unsafe BndBoxArrayHandleNative* NativeInstance { get => _NativeInstance; }
    }
}
