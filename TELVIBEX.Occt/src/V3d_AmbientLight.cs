namespace TELVIBEX.Occt
{
    /// <summary>
    /// Ambient light
    /// </summary>
    public sealed unsafe partial class V3d_AmbientLight : Graphic3d_CLight
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe V3d_AmbientLight(global::V3d_AmbientLight* nativeInstance) : base((global::Graphic3d_CLight*)nativeInstance)
        {
        }

        public global::V3d_AmbientLight* NativeInstance
        {
            get { return (global::V3d_AmbientLight*)_NativeInstance; }
        }

        /// <summary>
        /// Wraps the pointer as given, with no type check and no null check.
        /// </summary>
        public static V3d_AmbientLight CreateDowncasted(global::V3d_AmbientLight* instance)
        {
            return new V3d_AmbientLight(instance);
        }
    }
}
