/*
 * Wraps a native 2D trimmed curve whose only operation here is setting its trim bounds. The three
 * SetTrim overloads fill an omitted Sense or theAdjustPeriodic with true, and all of them end in
 * the same Module1 call.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{

    public sealed unsafe partial class Geom2d_TrimmedCurve : Geom2d_BoundedCurve
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal unsafe Geom2d_TrimmedCurve(global::Geom2d_TrimmedCurve* nativeInstance) : base((global::Geom2d_BoundedCurve*)nativeInstance)
        {
        }

        internal new global::Geom2d_TrimmedCurve* NativeInstance => (global::Geom2d_TrimmedCurve*)_NativeInstance;

        /// <summary>
        /// Example: SetTrim(0.5, 2.0) sends U1 0.5, U2 2.0, Sense true and theAdjustPeriodic true.
        /// </summary>
        public void SetTrim(double U1, double U2)
        {
            Module1.ankj((global::Geom2d_TrimmedCurve*)_NativeInstance, U1, U2, true, true);
            GC.KeepAlive(this);
        }

        public void SetTrim(double U1, double U2, [MarshalAs(UnmanagedType.U1)] bool Sense)
        {
            Module1.ankj((global::Geom2d_TrimmedCurve*)_NativeInstance, U1, U2, Sense, true);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The only overload that lets the caller turn theAdjustPeriodic off.
        /// </summary>
        public void SetTrim(double U1, double U2, [MarshalAs(UnmanagedType.U1)] bool Sense, [MarshalAs(UnmanagedType.U1)] bool theAdjustPeriodic)
        {
            Module1.ankj((global::Geom2d_TrimmedCurve*)_NativeInstance, U1, U2, Sense, theAdjustPeriodic);
            GC.KeepAlive(this);
        }

        internal static Geom2d_TrimmedCurve CreateDowncasted(global::Geom2d_TrimmedCurve* instance)
        {
            return new Geom2d_TrimmedCurve(instance);
        }
    }
}
