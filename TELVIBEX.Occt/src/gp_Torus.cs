/*
 * Wraps a native gp_Torus. The major radius is the double at offset 96 and the minor radius is at
 * offset 104. Area and Volume are computed from those two values in managed code. Setters, Direct
 * and Coefficients call into Module1. UReverse and VReverse negate directions in place.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed class gp_Torus : NativeTorusBase
    {
        /// <summary>
        /// Non-owning: this wrapper is never responsible for releasing the pointer.
        /// </summary>
        public unsafe gp_Torus(global::gp_Torus* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        /// <summary>
        /// Owning: the base class releases this pointer on Dispose or finalization.
        /// </summary>
        public unsafe gp_Torus(IntPtr nativeInstance)
            : base((global::gp_Torus*)nativeInstance, true)
        {
        }

        public unsafe global::gp_Torus* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }

        public unsafe void SetMajorRadius(double theMajorRadius)
        {
            Module1.aoax((global::gp_Torus*)_NativeInstance, theMajorRadius);
            GC.KeepAlive(this);
        }

        public unsafe void SetMinorRadius(double theMinorRadius)
        {
            Module1.aoaw((global::gp_Torus*)_NativeInstance, theMinorRadius);
            GC.KeepAlive(this);
        }

        public unsafe double Area()
        {
            global::gp_Torus* torus = _NativeInstance;
            // 39.47841760435743 is 4π², so this computes 4π²·R·r; with R = 2 and r = 1 the result
            // is about 78.96.
            double area = *(double*)((nint)torus + 104) * 39.47841760435743 * *(double*)((nint)torus + 96);
            GC.KeepAlive(this);
            return area;
        }

        public unsafe void UReverse()
        {
            // Flips the direction at offset 48 by negating its three components directly.
            var direction = (global::gp_Dir*)((nint)_NativeInstance + 48);
            *(double*)direction = -*(double*)direction;
            *(double*)((nint)direction + 8) = -*(double*)((nint)direction + 8);
            *(double*)((nint)direction + 16) = -*(double*)((nint)direction + 16);
            GC.KeepAlive(this);
        }

        public unsafe void VReverse()
        {
            // Flips the direction at offset 24 the same way.
            var direction = (global::gp_Dir*)((nint)_NativeInstance + 24);
            *(double*)direction = -*(double*)direction;
            *(double*)((nint)direction + 8) = -*(double*)((nint)direction + 8);
            *(double*)((nint)direction + 16) = -*(double*)((nint)direction + 16);
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool Direct()
        {
            // Passes the torus pointer to Module1.moe as a gp_Ax3*.
            bool result = Module1.moe((global::gp_Ax3*)_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe void Coefficients(TColStd_Array1OfReal theCoef)
        {
            // theCoef must not be null, because its NativeInstance is read before the call.
            Module1.aoav((global::gp_Torus*)_NativeInstance, theCoef.NativeInstance);
            GC.KeepAlive(this);
        }

        public unsafe double MajorRadius()
        {
            double majorRadius = *(double*)((nint)_NativeInstance + 96);
            GC.KeepAlive(this);
            return majorRadius;
        }

        public unsafe double MinorRadius()
        {
            double minorRadius = *(double*)((nint)_NativeInstance + 104);
            GC.KeepAlive(this);
            return minorRadius;
        }

        public unsafe double Volume()
        {
            global::gp_Torus* torus = _NativeInstance;
            double minorRadius = *(double*)((nint)torus + 104);
            // Computes π·r² times 2π·R, which is 2π²·R·r²; with R = 2 and r = 1 the result is
            // about 39.48.
            double volume = minorRadius * 3.141592653589793 * minorRadius * (*(double*)((nint)torus + 96) * 6.283185307179586);
            GC.KeepAlive(this);
            return volume;
        }
    }
}
