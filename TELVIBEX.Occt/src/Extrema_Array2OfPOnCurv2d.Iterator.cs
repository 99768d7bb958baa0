/*
 * Nested Iterator of Extrema_Array2OfPOnCurv2d wraps a NativeOnCurv2dArray pointer and adds only
 * constructors and a typed accessor.
 */
namespace TELVIBEX.Occt
{
    public unsafe sealed partial class Extrema_Array2OfPOnCurv2d : NativeArray2Curve2dBase
    {
        public sealed unsafe class Iterator : NativeStructBase
        {
            /// <summary>
            /// Forwards false as destroyNativeInstance to the base.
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
