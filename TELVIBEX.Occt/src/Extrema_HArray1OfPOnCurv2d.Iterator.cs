/*
 * Nested Iterator of Extrema_HArray1OfPOnCurv2d wraps a NativeOnCurv2dArray pointer and adds only
 * two constructors and a typed accessor.
 */
namespace TELVIBEX.Occt
{
    public unsafe sealed partial class Extrema_HArray1OfPOnCurv2d : Standard_Transient, IExtremaPOnCurv2dList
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
            /// Hides the base property and casts the stored _NativeInstance to
            /// NativeOnCurv2dArray*.
            /// </summary>
            public new NativeOnCurv2dArray* NativeInstance => (NativeOnCurv2dArray*)_NativeInstance;
        }
    }
}
