/*
 * Nested Iterator of Extrema_Array1OfPOnSurf wraps a NativeOnSurfArray pointer and exposes only
 * construction and the pointer at its native type.
 */
namespace TELVIBEX.Occt
{
    public unsafe sealed partial class Extrema_Array1OfPOnSurf : NativeCollectionBase5, IExtremaPOnSurfList
    {
        public sealed unsafe class Iterator : NativeSequenceBase8
        {
            /// <summary>
            /// In this one-argument form the base receives false for destroyNativeInstance.
            /// </summary>
            public Iterator(NativeOnSurfArray* nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeOnSurfArray* nativeInstance, bool destroyNativeInstance) : base(nativeInstance, destroyNativeInstance)
            {
            }
            public new NativeOnSurfArray* NativeInstance => (NativeOnSurfArray*)_NativeInstance;
        }
    }
}
