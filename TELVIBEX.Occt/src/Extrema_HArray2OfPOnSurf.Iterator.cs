/*
 * Nested Iterator of Extrema_HArray2OfPOnSurf wraps a NativeOnSurfArray pointer and adds only
 * constructors and a typed accessor.
 */
namespace TELVIBEX.Occt
{
    public unsafe sealed partial class Extrema_HArray2OfPOnSurf : Standard_Transient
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
            /// Returns the stored address cast to NativeOnSurfArray*.
            /// </summary>
            public new NativeOnSurfArray* NativeInstance => (NativeOnSurfArray*)_NativeInstance;
        }
    }
}
