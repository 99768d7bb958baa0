/*
 * Wraps a native TCollection pointer on DisposableNativeBase: the ref constructor borrows caller
 * storage without deleting it, the pointer constructor takes ownership, and NextPrimeForMap
 * forwards its argument to Module1.aqyf.
 */
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    public sealed class TCollection : DisposableNativeBase
    {
        public unsafe TCollection(ref global::TCollection nativeInstance)
            : base((global::TCollection*)Unsafe.AsPointer(ref nativeInstance), deleteOnFinalize: false)
        {
        }

        public unsafe TCollection(global::TCollection* nativeInstance)
            : base(nativeInstance, deleteOnFinalize: true)
        {
        }

        public unsafe global::TCollection* NativeInstance => _NativeInstance;

        public static int NextPrimeForMap(int I)
        {
            return Module1.aqyf(I);
        }
    }
}
