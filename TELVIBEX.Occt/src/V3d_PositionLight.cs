/*
 * Wraps a native positional light source and chooses the most specific managed wrapper for a
 * native pointer. The constructor casts the pointer to the common light type for the base class.
 * CreateDowncasted tests the runtime kind against several type descriptors and builds the matching
 * subclass.
 */
namespace TELVIBEX.Occt
{
    /// <summary>
    /// A class to define autonomous light source having a position and a direction.
    /// </summary>
    public unsafe partial class V3d_PositionLight : Graphic3d_CLight
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe V3d_PositionLight(global::V3d_PositionLight* nativeInstance) : base((global::Graphic3d_CLight*)nativeInstance)
        {
        }

        public global::V3d_PositionLight* NativeInstance
        {
            get { return (global::V3d_PositionLight*)_NativeInstance; }
        }

        public static V3d_PositionLight CreateDowncasted(global::V3d_PositionLight* instance)
        {
            // A null pointer yields a null wrapper instead of a wrapper over nothing.
            if (instance == null)
            {
                return null;
            }
            // The tests run in order directional, positional, spot, and the first match wins. A
            // pointer matching none of the three falls through to a plain V3d_PositionLight.
            if (NativeMethods.Standard_Transient_IsKind((global::Standard_Transient*)instance, NativeMethods.V3d_DirectionalLight_TypeDescriptor()))
            {
                return new V3d_DirectionalLight((global::V3d_DirectionalLight*)instance);
            }
            if (NativeMethods.Standard_Transient_IsKind((global::Standard_Transient*)instance, NativeMethods.V3d_PositionalLight_TypeDescriptor()))
            {
                return new V3d_PositionalLight((global::V3d_PositionalLight*)instance);
            }
            if (NativeMethods.Standard_Transient_IsKind((global::Standard_Transient*)instance, NativeMethods.V3d_SpotLight_TypeDescriptor()))
            {
                return new V3d_SpotLight((global::V3d_SpotLight*)instance);
            }
            return new V3d_PositionLight(instance);
        }
    }
}
