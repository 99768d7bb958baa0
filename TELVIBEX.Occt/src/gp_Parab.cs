/*
 * Wraps a native gp_Parab. SetFocal writes through Module1.aobi, while Focal and Parameter read
 * the double at offset 96 directly. Parameter is twice Focal.
 */
using System;

namespace TELVIBEX.Occt
{
    public sealed class gp_Parab : NativeParabBase
    {
        public unsafe gp_Parab(global::gp_Parab* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        /// <summary>
        /// Owned overload: the wrapper releases this pointer when disposed.
        /// </summary>
        public unsafe gp_Parab(IntPtr nativeInstance)
            : base((global::gp_Parab*)nativeInstance, true)
        {
        }

        public unsafe global::gp_Parab* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }

        public unsafe void SetFocal(double theFocal)
        {
            Module1.aobi((global::gp_Parab*)_NativeInstance, theFocal);
            GC.KeepAlive(this);
        }

        public unsafe double Focal()
        {
            double focal = *(double*)((nint)_NativeInstance + 96);
            GC.KeepAlive(this);
            return focal;
        }

        public unsafe double Parameter()
        {
            // Doubles the value Focal returns; for example, a stored 1.5 gives 3.0.
            double parameter = *(double*)((nint)_NativeInstance + 96) * 2.0;
            GC.KeepAlive(this);
            return parameter;
        }
    }
}
