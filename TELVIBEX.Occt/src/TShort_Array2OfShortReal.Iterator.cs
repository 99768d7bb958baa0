/*
 * Nested Iterator of TShort_Array2OfShortReal wraps a NativeOpaqueHandle pointer and adds
 * constructors and a typed accessor and nothing more.
 */
namespace TELVIBEX.Occt
{
    public unsafe sealed partial class TShort_Array2OfShortReal : NativeArray2Base2
    {
        public sealed unsafe class Iterator : NativeSharedHandle
        {
            public Iterator(NativeOpaqueHandle* nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeOpaqueHandle* nativeInstance, bool destroyNativeInstance) : base(nativeInstance, destroyNativeInstance)
            {
            }
            /// <summary>
            /// Casts the _NativeInstance held by the base back to NativeOpaqueHandle*.
            /// </summary>
            public new NativeOpaqueHandle* NativeInstance => (NativeOpaqueHandle*)_NativeInstance;
        }
    }
}
