/*
 * Exposes a native 2D ellipse to .NET. Each setter and getter casts the stored Geom2d_Conic
 * pointer back to the ellipse type and passes it to one Module1 call, returning the result
 * unchanged. GC.KeepAlive(this) after every call keeps the wrapper reachable until that call
 * returns. The constructor, the typed pointer and CreateDowncasted are internal to the assembly.
 */
using System;

namespace TELVIBEX.Occt
{
    public sealed unsafe partial class Geom2d_Ellipse : Geom2d_Conic
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal unsafe Geom2d_Ellipse(global::Geom2d_Ellipse* nativeInstance) : base((global::Geom2d_Conic*)nativeInstance)
        {
        }

        /// <summary>
        /// Hides the base property and reinterprets the same stored pointer as an ellipse. The cast
        /// holds as long as the stored pointer came in through this class's constructor.
        /// </summary>
        internal new global::Geom2d_Ellipse* NativeInstance => (global::Geom2d_Ellipse*)_NativeInstance;

        public void SetElips2d(gp_Elips2d E)
        {
            Module1.annh((global::Geom2d_Ellipse*)_NativeInstance, E.NativeInstance);
            GC.KeepAlive(this);
        }

        public void SetMajorRadius(double MajorRadius)
        {
            Module1.anng((global::Geom2d_Ellipse*)_NativeInstance, MajorRadius);
            GC.KeepAlive(this);
        }

        public void SetMinorRadius(double MinorRadius)
        {
            Module1.annf((global::Geom2d_Ellipse*)_NativeInstance, MinorRadius);
            GC.KeepAlive(this);
        }

        public double Focal()
        {
            double ret = Module1.annb((global::Geom2d_Ellipse*)_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        public double MajorRadius()
        {
            double ret = Module1.anmy((global::Geom2d_Ellipse*)_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        public double MinorRadius()
        {
            double ret = Module1.anmx((global::Geom2d_Ellipse*)_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        public double Parameter()
        {
            double ret = Module1.anmw((global::Geom2d_Ellipse*)_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Builds a new wrapper on each call, so repeated calls with one pointer give distinct
        /// objects.
        /// </summary>
        internal static Geom2d_Ellipse CreateDowncasted(global::Geom2d_Ellipse* instance)
        {
            return new Geom2d_Ellipse(instance);
        }
    }
}
