/*
 * Exposes a native gp_Lin through LinBase. Some operations edit or read its fields directly, and
 * others call into Module1. Reverse flips three doubles in place at a fixed offset. Angle passes
 * the same offset from both lines to Module1.ajht. Distance and SquareDistance both use
 * Module1.uou.
 */
using System;

namespace TELVIBEX.Occt
{
    public sealed partial class gp_Lin : LinBase
    {
        /// <summary>
        /// Internal and non-owning: the wrapper never releases a pointer it was given this way.
        /// </summary>
        internal unsafe gp_Lin(global::gp_Lin* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        /// <summary>
        /// This public IntPtr overload passes ownership to the wrapper, so disposing it releases
        /// the native line.
        /// </summary>
        public unsafe gp_Lin(IntPtr nativeInstance)
            : base((global::gp_Lin*)nativeInstance, true)
        {
        }

        internal unsafe global::gp_Lin* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }

        public unsafe void Reverse()
        {
            // Treats the three doubles at offset 24 as a gp_Dir and negates each in place, with no
            // native call.
            var direction = (global::gp_Dir*)((nint)_NativeInstance + 24);
            *(double*)direction = -*(double*)direction;
            *(double*)((nint)direction + 8) = -*(double*)((nint)direction + 8);
            *(double*)((nint)direction + 16) = -*(double*)((nint)direction + 16);
            GC.KeepAlive(this);
        }

        public unsafe double Angle(gp_Lin theOther)
        {
            // A null theOther throws when its _NativeInstance is read, before any native call.
            double angle = Module1.ajht((global::gp_Dir*)((nint)_NativeInstance + 24), (global::gp_Dir*)((nint)theOther._NativeInstance + 24));
            GC.KeepAlive(this);
            return angle;
        }

        public unsafe double Distance(gp_Lin theOther)
        {
            double distance = Module1.uou((global::gp_Lin*)_NativeInstance, (global::gp_Lin*)theOther._NativeInstance);
            GC.KeepAlive(this);
            return distance;
        }

        public unsafe double SquareDistance(gp_Lin theOther)
        {
            global::gp_Lin* nativeInstance = theOther._NativeInstance;
            double distance = Module1.uou((global::gp_Lin*)_NativeInstance, (global::gp_Lin*)nativeInstance);
            GC.KeepAlive(this);
            // Squares the result of the same call Distance makes; for example, a distance of 3.0
            // gives 9.0.
            return distance * distance;
        }
    }
}
