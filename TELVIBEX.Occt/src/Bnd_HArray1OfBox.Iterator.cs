/*
 * Declares the Iterator nested in the handle box array. It exposes a native handle pointer, and
 * its one-argument constructor passes false as the ownership flag.
 */
namespace TELVIBEX.Occt;


public sealed unsafe partial class Bnd_HArray1OfBox : Standard_Transient, IBndBoxList
{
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
