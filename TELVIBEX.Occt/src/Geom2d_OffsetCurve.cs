/*
 * Wraps a native 2D offset curve, exposing its offset distance and the continuity of its basis
 * curve. Each call casts the base Geom2d_Curve pointer back to the offset type and protects the
 * wrapper with GC.KeepAlive.
 */
using System;

namespace TELVIBEX.Occt
{
    public sealed unsafe partial class Geom2d_OffsetCurve : Geom2d_Curve
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe Geom2d_OffsetCurve(global::Geom2d_OffsetCurve* nativeInstance) : base((global::Geom2d_Curve*)nativeInstance)
        {
        }

        public new global::Geom2d_OffsetCurve* NativeInstance => (global::Geom2d_OffsetCurve*)_NativeInstance;

        /// <summary>
        /// The offset value is passed unchanged, with no sign or range check in this wrapper.
        /// </summary>
        public void SetOffsetValue(double D)
        {
            Module1.anlr((global::Geom2d_OffsetCurve*)_NativeInstance, D);
            GC.KeepAlive(this);
        }

        public double Offset()
        {
            double ret = Module1.anlp((global::Geom2d_OffsetCurve*)_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// The native continuity value is cast by number to the managed GeomAbs_Shape, so both
        /// enums must keep matching values.
        /// </summary>
        public GeomAbs_Shape GetBasisCurveContinuity()
        {
            var ret = Module1.anlo((global::Geom2d_OffsetCurve*)_NativeInstance);
            GC.KeepAlive(this);
            return (GeomAbs_Shape)ret;
        }

        public static Geom2d_OffsetCurve CreateDowncasted(global::Geom2d_OffsetCurve* instance)
        {
            return new Geom2d_OffsetCurve(instance);
        }
    }
}
