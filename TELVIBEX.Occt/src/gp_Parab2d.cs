/*
 * Wraps a native gp_Parab2d. The value at offset 48 is read directly by Focal and Parameter.
 * Setting that value, reversing the curve and the IsDirect test go through Module1 calls.
 * Parameter returns twice the value Focal returns.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed class gp_Parab2d : NativeParab2dBase
    {
        /// <summary>
        /// Borrowed pointer: constructing this way passes false, so the wrapper never releases the
        /// native object.
        /// </summary>
        public unsafe gp_Parab2d(global::gp_Parab2d* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        public unsafe gp_Parab2d(IntPtr nativeInstance)
            : base((global::gp_Parab2d*)nativeInstance, true)
        {
        }

        public unsafe global::gp_Parab2d* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }

        public unsafe void SetFocal(double theFocal)
        {
            // Writes go through Module1.aobf rather than a direct store at offset 48.
            Module1.aobf((global::gp_Parab2d*)_NativeInstance, theFocal);
            GC.KeepAlive(this);
        }

        public unsafe double Focal()
        {
            double focal = *(double*)((nint)_NativeInstance + 48);
            GC.KeepAlive(this);
            return focal;
        }

        public unsafe double Parameter()
        {
            // Two times the focal value; a stored 0.25 yields 0.5.
            double parameter = *(double*)((nint)_NativeInstance + 48) * 2.0;
            GC.KeepAlive(this);
            return parameter;
        }

        public unsafe void Reverse()
        {
            Module1.ume((global::gp_Parab2d*)_NativeInstance);
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDirect()
        {
            // The bool is marshalled as one byte, per the return attribute.
            bool result = Module1.umc((global::gp_Parab2d*)_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }
    }
}
