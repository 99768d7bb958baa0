/*
 * Declares the Iterator nested in the handle 2D box array. It exposes a native handle pointer, and
 * its one-argument constructor passes false as the ownership flag.
 */
namespace TELVIBEX.Occt;


public sealed unsafe partial class Bnd_HArray1OfBox2d : Standard_Transient, IBndBox2dList
{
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
