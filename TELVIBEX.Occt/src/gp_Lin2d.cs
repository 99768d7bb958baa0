/*
 * Wraps a native gp_Lin2d. Reverse negates the two doubles at offset 16 in place. Angle passes
 * that same offset from both lines to Module1.ajgm. Distance and SquareDistance use two separate
 * native calls, unt and unq.
 */
using System;

namespace TELVIBEX.Occt
{
    public sealed class gp_Lin2d : NativeLin2dBase
    {
        /// <summary>
        /// Public non-owning constructor: the pointer stays with its creator and is never released
        /// here.
        /// </summary>
        public unsafe gp_Lin2d(global::gp_Lin2d* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        /// <summary>
        /// The IntPtr overload marks the pointer as owned, so Dispose or the finalizer releases it.
        /// </summary>
        public unsafe gp_Lin2d(IntPtr nativeInstance)
            : base((global::gp_Lin2d*)nativeInstance, true)
        {
        }

        public unsafe global::gp_Lin2d* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }

        public unsafe void Reverse()
        {
            // The two doubles at offset 16 are handled as a gp_Dir2d, and both are negated without
            // a native call.
            var direction = (global::gp_Dir2d*)((nint)_NativeInstance + 16);
            *(double*)direction = -*(double*)direction;
            *(double*)((nint)direction + 8) = -*(double*)((nint)direction + 8);
            GC.KeepAlive(this);
        }

        public unsafe double Angle(gp_Lin2d theOther)
        {
            double angle = Module1.ajgm((global::gp_Dir2d*)((nint)_NativeInstance + 16), (global::gp_Dir2d*)((nint)theOther._NativeInstance + 16));
            GC.KeepAlive(this);
            return angle;
        }

        public unsafe double Distance(gp_Lin2d theOther)
        {
            double distance = Module1.unt((global::gp_Lin2d*)_NativeInstance, (global::gp_Lin2d*)theOther._NativeInstance);
            GC.KeepAlive(this);
            return distance;
        }

        public unsafe double SquareDistance(gp_Lin2d theOther)
        {
            // Unlike gp_Lin, this is not computed as Distance squared; the value comes straight
            // from Module1.unq.
            double squareDistance = Module1.unq((global::gp_Lin2d*)_NativeInstance, (global::gp_Lin2d*)theOther._NativeInstance);
            GC.KeepAlive(this);
            return squareDistance;
        }
    }
}
