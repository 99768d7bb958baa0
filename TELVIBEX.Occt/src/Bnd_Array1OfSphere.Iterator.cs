/*
 * Declares the Iterator nested in the sphere array wrapper. It exposes a native wrapper pointer,
 * and its one-argument constructor passes false as the ownership flag.
 */
namespace TELVIBEX.Occt;


public sealed unsafe partial class Bnd_Array1OfSphere : NativeBoxArrayWrapperBase, IBndSphereList
{
    public sealed class Iterator : NativeBox2dArrayWrapperBase
    {
        public unsafe Iterator(BndBox2dArrayWrapperNative* nativeInstance) : base(nativeInstance, false)
        {
        }
        
        public unsafe Iterator(BndBox2dArrayWrapperNative* nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
        {
        }
        
        public unsafe BndBox2dArrayWrapperNative* NativeInstance { get => _NativeInstance; }
    }
}
