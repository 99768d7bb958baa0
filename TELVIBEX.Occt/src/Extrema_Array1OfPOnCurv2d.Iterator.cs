/*
 * Nested Iterator of Extrema_Array1OfPOnCurv2d holds a NativeOnCurv2dArray pointer and adds only
 * constructors and a typed view of that pointer.
 */
namespace TELVIBEX.Occt
{
    public unsafe sealed partial class Extrema_Array1OfPOnCurv2d : PointOnCurve2dArrayBase, IExtremaPOnCurv2dList
    {
        public sealed unsafe class Iterator : NativeStructBase
        {
            public Iterator(NativeOnCurv2dArray* nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeOnCurv2dArray* nativeInstance, bool destroyNativeInstance) : base(nativeInstance, destroyNativeInstance)
            {
            }
            /// <summary>
            /// Hides the base property and casts the stored _NativeInstance back to
            /// NativeOnCurv2dArray*.
            /// </summary>
            public new NativeOnCurv2dArray* NativeInstance => (NativeOnCurv2dArray*)_NativeInstance;
        }
    }
}
