/*
 * Gives .NET code a 2D hyperbola backed by a native object, using the same pattern as the ellipse
 * wrapper. Every member casts the pointer back from the Geom2d_Conic base, makes one Module1 call
 * and then calls GC.KeepAlive(this). Unlike the ellipse, the constructor, the typed pointer and
 * CreateDowncasted are public, so any caller holding a native Geom2d_Hyperbola pointer can wrap
 * it.
 */
using System;

namespace TELVIBEX.Occt
{
    public sealed unsafe partial class Geom2d_Hyperbola : Geom2d_Conic
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe Geom2d_Hyperbola(global::Geom2d_Hyperbola* nativeInstance) : base((global::Geom2d_Conic*)nativeInstance)
        {
        }

        /// <summary>
        /// Public view of the stored pointer as a hyperbola. A caller using this raw pointer has no
        /// reachability guard, so it must keep the wrapper alive for as long as it uses the
        /// pointer.
        /// </summary>
        public new global::Geom2d_Hyperbola* NativeInstance => (global::Geom2d_Hyperbola*)_NativeInstance;

        public void SetHypr2d(gp_Hypr2d H)
        {
            Module1.anmu((global::Geom2d_Hyperbola*)_NativeInstance, H.NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// SetMajorRadius and SetMinorRadius pass the value as given, and this wrapper performs no
        /// range check.
        /// </summary>
        public void SetMajorRadius(double MajorRadius)
        {
            Module1.anmt((global::Geom2d_Hyperbola*)_NativeInstance, MajorRadius);
            GC.KeepAlive(this);
        }

        public void SetMinorRadius(double MinorRadius)
        {
            Module1.anms((global::Geom2d_Hyperbola*)_NativeInstance, MinorRadius);
            GC.KeepAlive(this);
        }

        public double Focal()
        {
            double ret = Module1.anmk((global::Geom2d_Hyperbola*)_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        public double MajorRadius()
        {
            double ret = Module1.anmh((global::Geom2d_Hyperbola*)_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        public double MinorRadius()
        {
            double ret = Module1.anmg((global::Geom2d_Hyperbola*)_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        public double Parameter()
        {
            double ret = Module1.anme((global::Geom2d_Hyperbola*)_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Builds a fresh wrapper around the given pointer on every call.
        /// </summary>
        public static Geom2d_Hyperbola CreateDowncasted(global::Geom2d_Hyperbola* instance)
        {
            return new Geom2d_Hyperbola(instance);
        }
    }
}
