/*
 * Nested Iterator of TShort_Array1OfShortReal wraps a NativeOpaqueHandle pointer and offers only
 * two constructors and a typed accessor.
 */
namespace TELVIBEX.Occt
{
    public unsafe sealed partial class TShort_Array1OfShortReal : NativeArrayHandle, IFloatList
    {
        public sealed unsafe class Iterator : NativeSharedHandle
        {
            /// <summary>
            /// Forwards false as destroyNativeInstance to the base.
            /// </summary>
            public Iterator(NativeOpaqueHandle* nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeOpaqueHandle* nativeInstance, bool destroyNativeInstance) : base(nativeInstance, destroyNativeInstance)
            {
            }
            public new NativeOpaqueHandle* NativeInstance => (NativeOpaqueHandle*)_NativeInstance;
        }
    }
}
