/*
 * Exposes three results of a native GeomConvert_ApproxSurface. Each is read by passing
 * _NativeInstance to a Module1 function, and the wrapper is kept reachable until that call
 * returns.
 */
using System;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    unsafe public sealed class GeomConvert_ApproxSurface : ApproxSurfaceHandle
    {

        /// <summary>
        /// Borrows the caller's storage without taking ownership; that storage must stay in place
        /// while this wrapper is used.
        /// </summary>
        public GeomConvert_ApproxSurface(ref global::GeomConvert_ApproxSurface nativeInstance) : base((global::GeomConvert_ApproxSurface*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }

        /// <summary>
        /// Takes ownership, so disposal deletes the object.
        /// </summary>
        public GeomConvert_ApproxSurface(global::GeomConvert_ApproxSurface* nativeInstance) : base(nativeInstance, true)
        {
        }

        public global::GeomConvert_ApproxSurface* NativeInstance
        {
            get { return _NativeInstance; }
        }

        public bool IsDone()
        {
            var ___ret = Module1.aoac(_NativeInstance);
            GC.KeepAlive(this);
            return ___ret;
        }

        public bool HasResult()
        {
            var ___ret = Module1.aoab(_NativeInstance);
            GC.KeepAlive(this);
            return ___ret;
        }

        public double MaxError()
        {
            var ___ret = Module1.aoaa(_NativeInstance);
            GC.KeepAlive(this);
            return ___ret;
        }
    }
}
