/*
 * Nested Iterator of Extrema_Array2OfPOnCurv wraps a NativeOnCurvArray pointer and adds nothing
 * beyond constructors and a typed accessor.
 */
namespace TELVIBEX.Occt
{
    public unsafe sealed partial class Extrema_Array2OfPOnCurv : NativeArray2CurveBase
    {
        public sealed unsafe class Iterator : NativeRecordBase
        {
            public Iterator(NativeOnCurvArray* nativeInstance) : base(nativeInstance, false)
            {
            }

            /// <summary>
            /// The caller's flag goes to the base unchanged.
            /// </summary>
            public Iterator(NativeOnCurvArray* nativeInstance, bool destroyNativeInstance) : base(nativeInstance, destroyNativeInstance)
            {
            }
            public new NativeOnCurvArray* NativeInstance => (NativeOnCurvArray*)_NativeInstance;
        }
    }
}
