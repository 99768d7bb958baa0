/*
 * Thin wrapper over a native gp_QuaternionNLerp. It only chooses ownership and exposes the
 * pointer; release is handled by the base class.
 */
using System;

namespace TELVIBEX.Occt
{
    public sealed class gp_QuaternionNLerp : NativeQuaternionNLerpBase
    {
        public unsafe gp_QuaternionNLerp(global::gp_QuaternionNLerp* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        /// <summary>
        /// The IntPtr overload gives ownership to the wrapper; the pointer overload does not.
        /// </summary>
        public unsafe gp_QuaternionNLerp(IntPtr nativeInstance)
            : base((global::gp_QuaternionNLerp*)nativeInstance, true)
        {
        }

        public unsafe global::gp_QuaternionNLerp* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }
    }
}
