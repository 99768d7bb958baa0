using System;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Directional light.
    /// </summary>
    public sealed unsafe partial class V3d_DirectionalLight : V3d_PositionLight
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe V3d_DirectionalLight(global::V3d_DirectionalLight* nativeInstance) : base((global::V3d_PositionLight*)nativeInstance)
        {
        }

        /// <summary>
        /// Hides the base property to return the narrower native type for the same pointer.
        /// </summary>
        public new global::V3d_DirectionalLight* NativeInstance
        {
            get { return (global::V3d_DirectionalLight*)_NativeInstance; }
        }

        /// <summary>
        /// Redefines the direction of the directional light.
        /// </summary>
        public void SetDirection(V3d_TypeOfOrientation theDirection)
        {
            // Takes a predefined orientation rather than a vector. The enum is cast straight to
            // its native counterpart.
            NativeMethods.V3d_DirectionalLight_SetDirection(this.NativeInstance, (global::V3d_TypeOfOrientation)theDirection);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Unlike V3d_PositionLight.CreateDowncasted, this does no null check or kind test.
        /// </summary>
        public static V3d_DirectionalLight CreateDowncasted(global::V3d_DirectionalLight* instance)
        {
            return new V3d_DirectionalLight(instance);
        }
    }
}
