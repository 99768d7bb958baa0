/*
 * Nested Iterator of Extrema_HArray1OfPOnSurf wraps a NativeOnSurfArray pointer, and its only
 * members are two constructors and a typed accessor.
 */
namespace TELVIBEX.Occt
{
    public unsafe sealed partial class Extrema_HArray1OfPOnSurf : Standard_Transient, IExtremaPOnSurfList
    {
        public sealed unsafe class Iterator : NativeSequenceBase8
        {
            /// <summary>
            /// The base receives false for destroyNativeInstance.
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
