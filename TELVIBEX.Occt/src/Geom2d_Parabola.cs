/*
 * Wraps a native 2D parabola. Focal length and the underlying gp_Parab2d can be set, and Focal and
 * Parameter read doubles back. Each goes through one Module1 call followed by GC.KeepAlive(this).
 */
using System;

namespace TELVIBEX.Occt
{
    public sealed unsafe partial class Geom2d_Parabola : Geom2d_Conic
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe Geom2d_Parabola(global::Geom2d_Parabola* nativeInstance) : base((global::Geom2d_Conic*)nativeInstance)
        {
        }

        public new global::Geom2d_Parabola* NativeInstance => (global::Geom2d_Parabola*)_NativeInstance;

        /// <summary>
        /// Focal is passed as given, and this wrapper performs no range check on it.
        /// </summary>
        public void SetFocal(double Focal)
        {
            Module1.anlm((global::Geom2d_Parabola*)_NativeInstance, Focal);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Only the native pointer of Prb crosses to native code.
        /// </summary>
        public void SetParab2d(gp_Parab2d Prb)
        {
            Module1.anll((global::Geom2d_Parabola*)_NativeInstance, Prb.NativeInstance);
            GC.KeepAlive(this);
        }

        public double Focal()
        {
            double ret = Module1.anlh((global::Geom2d_Parabola*)_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        public double Parameter()
        {
            double ret = Module1.anlg((global::Geom2d_Parabola*)_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Public factory that makes a new wrapper on each call.
        /// </summary>
        public static Geom2d_Parabola CreateDowncasted(global::Geom2d_Parabola* instance)
        {
            return new Geom2d_Parabola(instance);
        }
    }
}
