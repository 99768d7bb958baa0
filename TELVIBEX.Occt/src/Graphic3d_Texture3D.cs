/*
 * Wraps a native 3D texture under Graphic3d_TextureMap, adding only a typed view of the stored
 * pointer and a factory.
 */
namespace TELVIBEX.Occt
{
    public sealed unsafe partial class Graphic3d_Texture3D : Graphic3d_TextureMap
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe Graphic3d_Texture3D(global::Graphic3d_Texture3D* nativeInstance) : base((global::Graphic3d_TextureMap*)nativeInstance)
        {
        }

        public global::Graphic3d_Texture3D* NativeInstance
        {
            get { return ((global::Graphic3d_Texture3D*)_NativeInstance); }
        }
        public static Graphic3d_Texture3D CreateDowncasted(global::Graphic3d_Texture3D* instance)
        {
            // Returns a fresh wrapper on every call; a null pointer is passed through unchecked.
            return new Graphic3d_Texture3D(((global::Graphic3d_Texture3D*)(instance)));
        }
    }
}
