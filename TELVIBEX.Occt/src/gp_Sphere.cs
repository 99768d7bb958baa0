/*
 * Wraps a native gp_Sphere. The radius is read directly as the double at offset 96, and Area and
 * Volume are derived from it in managed code. UReverse and VReverse negate, in place, the
 * directions at offsets 48 and 24. SetRadius and Direct call into Module1.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed partial class gp_Sphere : NativeSphereBase
    {
        /// <summary>
        /// Internal, non-owning constructor; only the public IntPtr overload makes the wrapper
        /// release the pointer.
        /// </summary>
        internal unsafe gp_Sphere(global::gp_Sphere* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        public unsafe gp_Sphere(IntPtr nativeInstance)
            : base((global::gp_Sphere*)nativeInstance, true)
        {
        }

        internal unsafe global::gp_Sphere* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }

        public unsafe void SetRadius(double theR)
        {
            Module1.aobb((global::gp_Sphere*)_NativeInstance, theR);
            GC.KeepAlive(this);
        }

        public unsafe double Area()
        {
            double radius = *(double*)((nint)_NativeInstance + 96);
            // 12.566370614359172 is 4π, so this is 4πr²; for a radius of 2 the result is about
            // 50.27.
            double area = radius * 12.566370614359172 * radius;
            GC.KeepAlive(this);
            return area;
        }

        public unsafe void UReverse()
        {
            // Negates all three doubles at offset 48 in place.
            var direction = (global::gp_Dir*)((nint)_NativeInstance + 48);
            *(double*)direction = -*(double*)direction;
            *(double*)((nint)direction + 8) = -*(double*)((nint)direction + 8);
            *(double*)((nint)direction + 16) = -*(double*)((nint)direction + 16);
            GC.KeepAlive(this);
        }

        public unsafe void VReverse()
        {
            // Same in-place negation, applied to the direction at offset 24.
            var direction = (global::gp_Dir*)((nint)_NativeInstance + 24);
            *(double*)direction = -*(double*)direction;
            *(double*)((nint)direction + 8) = -*(double*)((nint)direction + 8);
            *(double*)((nint)direction + 16) = -*(double*)((nint)direction + 16);
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool Direct()
        {
            // The sphere pointer is passed to Module1.moe as a gp_Ax3*.
            bool result = Module1.moe((global::gp_Ax3*)_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe double Radius()
        {
            double radius = *(double*)((nint)_NativeInstance + 96);
            GC.KeepAlive(this);
            return radius;
        }

        public unsafe double Volume()
        {
            double radius = *(double*)((nint)_NativeInstance + 96);
            // Computes 4πr³/3; for a radius of 3 the result is 36π, about 113.10.
            double volume = radius * 12.566370614359172 * radius * radius / 3.0;
            GC.KeepAlive(this);
            return volume;
        }
    }
}
