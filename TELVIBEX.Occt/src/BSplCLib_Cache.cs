/*
 * Wraps a native BSplCLib_Cache pointer as a Standard_Transient and forwards the validity check
 * for one parameter to Module1.alve.
 */
namespace TELVIBEX.Occt
{
    public sealed class BSplCLib_Cache : Standard_Transient
    {
        public unsafe BSplCLib_Cache(global::BSplCLib_Cache* nativeInstance) : base((global::Standard_Transient*) nativeInstance)
        {
        }

        public unsafe global::BSplCLib_Cache* NativeInstance
        {
            get { return (global::BSplCLib_Cache*) _NativeInstance; }
        }

        public unsafe bool IsCacheValid(double theParameter)
        {
            var __ret = Module1.alve((global::BSplCLib_Cache*) _NativeInstance, theParameter);
            // Keeps this wrapper reachable until alve returns, so the collector cannot reclaim it
            // while native code still uses the pointer.
            global::System.GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Each call builds a new wrapper over the given pointer, so two calls with the same
        /// pointer give two distinct managed objects.
        /// </summary>
        public static unsafe BSplCLib_Cache CreateDowncasted(global::BSplCLib_Cache* instance)
        {
            return new global::TELVIBEX.Occt.BSplCLib_Cache(instance);
        }

    }
}
