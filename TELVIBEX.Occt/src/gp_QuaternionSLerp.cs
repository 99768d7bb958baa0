/*
 * Thin wrapper over a native gp_QuaternionSLerp. It exposes the raw pointer and sets ownership;
 * disposal logic lives in the base class.
 */
using System;

namespace TELVIBEX.Occt
{
    public sealed class gp_QuaternionSLerp : NativeQuaternionSLerpBase
    {
        public unsafe gp_QuaternionSLerp(global::gp_QuaternionSLerp* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        /// <summary>
        /// Owned pointer: disposing this wrapper releases the native object through the base class.
        /// </summary>
        public unsafe gp_QuaternionSLerp(IntPtr nativeInstance)
            : base((global::gp_QuaternionSLerp*)nativeInstance, true)
        {
        }

        public unsafe global::gp_QuaternionSLerp* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }
    }
}
