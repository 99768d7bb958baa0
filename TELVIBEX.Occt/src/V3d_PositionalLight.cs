/*
 * Wraps a native V3d_PositionalLight pointer, passing it to the V3d_PositionLight base as that
 * type and adding only a typed NativeInstance view and a CreateDowncasted that always builds this
 * class without any type test.
 */
namespace TELVIBEX.Occt
{
    public sealed unsafe partial class V3d_PositionalLight : V3d_PositionLight
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe V3d_PositionalLight(global::V3d_PositionalLight* nativeInstance) : base((global::V3d_PositionLight*)nativeInstance)
        {
        }

        public global::V3d_PositionalLight* NativeInstance { get => (global::V3d_PositionalLight*)_NativeInstance; }
        public static V3d_PositionalLight CreateDowncasted(global::V3d_PositionalLight* instance)
        {
            return new V3d_PositionalLight(instance);
        }
    }
}
