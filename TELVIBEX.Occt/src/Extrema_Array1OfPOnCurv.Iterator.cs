/*
 * Nested Iterator of Extrema_Array1OfPOnCurv wraps a NativeOnCurvArray pointer and adds only
 * constructors and a typed pointer accessor.
 */
namespace TELVIBEX.Occt
{
    public unsafe sealed partial class Extrema_Array1OfPOnCurv : PointOnCurveArrayBase, IExtremaPOnCurvList
    {
        public sealed unsafe class Iterator : NativeRecordBase
        {
            /// <summary>
            /// Forwards false as destroyNativeInstance to the base.
            /// </summary>
            public Iterator(NativeOnCurvArray* nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeOnCurvArray* nativeInstance, bool destroyNativeInstance) : base(nativeInstance, destroyNativeInstance)
            {
            }
            public new NativeOnCurvArray* NativeInstance => (NativeOnCurvArray*)_NativeInstance;
        }
    }
}
