/*
 * Nested Iterator of TShort_HArray2OfShortReal wraps a NativeOpaqueHandle pointer and adds only
 * construction and a typed accessor.
 */
namespace TELVIBEX.Occt
{
    public unsafe sealed partial class TShort_HArray2OfShortReal : Standard_Transient
    {
        public sealed unsafe class Iterator : NativeSharedHandle
        {
            /// <summary>
            /// Equivalent to the two-argument constructor called with false.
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
