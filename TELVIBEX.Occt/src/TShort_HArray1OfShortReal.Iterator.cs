/*
 * Nested Iterator of TShort_HArray1OfShortReal wraps a NativeOpaqueHandle pointer with two
 * constructors and a typed accessor.
 */
namespace TELVIBEX.Occt
{
    public unsafe sealed partial class TShort_HArray1OfShortReal : Standard_Transient, IFloatList
    {
        public sealed unsafe class Iterator : NativeSharedHandle
        {
            public Iterator(NativeOpaqueHandle* nativeInstance) : base(nativeInstance, false)
            {
            }

            /// <summary>
            /// The flag given here reaches the base as is.
            /// </summary>
            public Iterator(NativeOpaqueHandle* nativeInstance, bool destroyNativeInstance) : base(nativeInstance, destroyNativeInstance)
            {
            }
            public new NativeOpaqueHandle* NativeInstance => (NativeOpaqueHandle*)_NativeInstance;
        }
    }
}
