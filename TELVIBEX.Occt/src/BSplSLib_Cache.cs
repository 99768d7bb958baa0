/*
 * Wraps a native BSplSLib_Cache pointer as a Standard_Transient and forwards the two-parameter
 * validity check, U then V, to Module1.alxu.
 */
namespace TELVIBEX.Occt
{
    public sealed class BSplSLib_Cache : Standard_Transient

    {
        public unsafe BSplSLib_Cache(global::BSplSLib_Cache* nativeInstance) : base((global::Standard_Transient*) nativeInstance)

        {
        }

        public unsafe global::BSplSLib_Cache* NativeInstance
        {
            get { return (global::BSplSLib_Cache*) _NativeInstance; }
        }

        public unsafe bool IsCacheValid(double theParameterU, double theParameterV)
        {
            var __ret = Module1.alxu((global::BSplSLib_Cache*) _NativeInstance, theParameterU, theParameterV);
            // Keeps the wrapper reachable until alxu returns, so the native pointer stays in use
            // only while its owner is alive.
            global::System.GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Always allocates a fresh wrapper for the pointer, so wrappers are not shared between
        /// calls.
        /// </summary>
        public static unsafe BSplSLib_Cache CreateDowncasted(global::BSplSLib_Cache* instance)

        {
            return new global::TELVIBEX.Occt.BSplSLib_Cache(instance);
        }
    }
}
