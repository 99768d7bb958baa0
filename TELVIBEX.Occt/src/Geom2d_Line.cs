/*
 * Wraps a native 2D line whose only extra operation here is replacing its gp_Lin2d. The pointer is
 * stored through the Geom2d_Curve base and cast back to the line type on each call.
 */
using System;

namespace TELVIBEX.Occt
{
    public sealed unsafe partial class Geom2d_Line : Geom2d_Curve
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal unsafe Geom2d_Line(global::Geom2d_Line* nativeInstance) : base((global::Geom2d_Curve*)nativeInstance)
        {
        }

        internal new global::Geom2d_Line* NativeInstance => (global::Geom2d_Line*)_NativeInstance;

        public void SetLin2d(gp_Lin2d L)
        {
            Module1.anmc((global::Geom2d_Line*)_NativeInstance, L.NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Internal factory that returns a new wrapper on each call.
        /// </summary>
        internal static Geom2d_Line CreateDowncasted(global::Geom2d_Line* instance)
        {
            return new Geom2d_Line(instance);
        }
    }
}
