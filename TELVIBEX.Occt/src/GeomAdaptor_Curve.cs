/*
 * Wraps a native curve adaptor as an Adaptor3d_Curve. Reset is forwarded to Module1.anvd, and a
 * factory builds the wrapper from a pointer.
 */
using System;
using System.Runtime.CompilerServices;
using opencascade;

namespace TELVIBEX.Occt
{
    public sealed unsafe partial class GeomAdaptor_Curve : Adaptor3d_Curve
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal unsafe GeomAdaptor_Curve(global::GeomAdaptor_Curve* nativeInstance) : base((global::Adaptor3d_Curve*)nativeInstance)
        {
        }

        internal global::GeomAdaptor_Curve* NativeInstance => (global::GeomAdaptor_Curve*) _NativeInstance;

        public new void Reset()
        {
            Module1.anvd((global::GeomAdaptor_Curve*) _NativeInstance);
            GC.KeepAlive(this);
        }
        /// <summary>
        /// Every pointer, null included, yields a plain GeomAdaptor_Curve, because no subtype test
        /// is made here.
        /// </summary>
        internal static new GeomAdaptor_Curve CreateDowncasted(global::GeomAdaptor_Curve* instance)
        {
            return new GeomAdaptor_Curve(instance);
        }
    }
}
