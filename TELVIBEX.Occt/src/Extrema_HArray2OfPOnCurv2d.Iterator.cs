/*
 * Nested Iterator of Extrema_HArray2OfPOnCurv2d wraps a NativeOnCurv2dArray pointer and adds only
 * constructors and a typed accessor.
 */
namespace TELVIBEX.Occt
{
    public unsafe sealed partial class Extrema_HArray2OfPOnCurv2d : Standard_Transient
    {
        public sealed unsafe class Iterator : NativeStructBase
        {
            /// <summary>
            /// Equivalent to calling the two-argument constructor with false.
            /// </summary>
            public Iterator(NativeOnCurv2dArray* nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeOnCurv2dArray* nativeInstance, bool destroyNativeInstance) : base(nativeInstance, destroyNativeInstance)
            {
            }
            public new NativeOnCurv2dArray* NativeInstance => (NativeOnCurv2dArray*)_NativeInstance;
        }
    }
}
