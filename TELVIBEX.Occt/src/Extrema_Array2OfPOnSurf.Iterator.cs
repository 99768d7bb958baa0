/*
 * Nested Iterator of Extrema_Array2OfPOnSurf wraps a NativeOnSurfArray pointer and offers
 * constructors and a typed accessor and nothing else.
 */
namespace TELVIBEX.Occt
{
    public unsafe sealed partial class Extrema_Array2OfPOnSurf : NativeArray2SurfBase
    {
        public sealed unsafe class Iterator : NativeSequenceBase8
        {
            public Iterator(NativeOnSurfArray* nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeOnSurfArray* nativeInstance, bool destroyNativeInstance) : base(nativeInstance, destroyNativeInstance)
            {
            }
            /// <summary>
            /// Returns the same address the base holds, typed as NativeOnSurfArray*.
            /// </summary>
            public new NativeOnSurfArray* NativeInstance => (NativeOnSurfArray*)_NativeInstance;
        }
    }
}
