/*
 * Wraps a native manual 1D texture, adding only the typed pointer and a factory to what
 * Graphic3d_Texture1D provides.
 */
namespace TELVIBEX.Occt
{
    public sealed partial class Graphic3d_Texture1Dmanual : Graphic3d_Texture1D
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe Graphic3d_Texture1Dmanual(global::Graphic3d_Texture1Dmanual* nativeInstance) : base((global::Graphic3d_Texture1D*)nativeInstance)
        {
        }

        public unsafe global::Graphic3d_Texture1Dmanual* NativeInstance
        {
            get
            {
                return (global::Graphic3d_Texture1Dmanual*)_NativeInstance;
            }
        }

        /// <summary>
        /// Unlike the base factory, this wraps the pointer directly, with no null or type check.
        /// </summary>
        public static new unsafe Graphic3d_Texture1Dmanual CreateDowncasted(global::Graphic3d_Texture1Dmanual* instance)
        {
            return new Graphic3d_Texture1Dmanual(instance);
        }
    }
}
