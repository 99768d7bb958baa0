/*
 * Nested Iterator of Extrema_HArray2OfPOnCurv wraps a NativeOnCurvArray pointer and adds only
 * constructors and a typed accessor.
 */
namespace TELVIBEX.Occt
{
    public unsafe sealed partial class Extrema_HArray2OfPOnCurv : Standard_Transient
    {
        public sealed unsafe class Iterator : NativeRecordBase
        {
            public Iterator(NativeOnCurvArray* nativeInstance) : base(nativeInstance, false)
            {
            }

            /// <summary>
            /// The destroy flag is handed to the base unchanged.
            /// </summary>
            public Iterator(NativeOnCurvArray* nativeInstance, bool destroyNativeInstance) : base(nativeInstance, destroyNativeInstance)
            {
            }
            public new NativeOnCurvArray* NativeInstance => (NativeOnCurvArray*)_NativeInstance;
        }
    }
}
