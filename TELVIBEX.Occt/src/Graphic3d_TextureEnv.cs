/*
 * Wraps a native environment texture. Name and the static NumberOfTextures come from Module1, and
 * the factory wraps the pointer without inspecting it.
 */
namespace TELVIBEX.Occt
{
    public sealed partial class Graphic3d_TextureEnv : Graphic3d_TextureRoot
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe Graphic3d_TextureEnv(global::Graphic3d_TextureEnv* nativeInstance) : base((global::Graphic3d_TextureRoot*)nativeInstance)
        {
        }

        public unsafe global::Graphic3d_TextureEnv* NativeInstance
        {
            get
            {
                return (global::Graphic3d_TextureEnv*)_NativeInstance;
            }
        }

        /// <summary>
        /// The native enum is cast to the managed one by numeric value, unchanged.
        /// </summary>
        public unsafe Graphic3d_NameOfTextureEnv Name()
        {
            global::Graphic3d_NameOfTextureEnv __ret = global::Module1.aokb((global::Graphic3d_TextureEnv*)_NativeInstance);
            System.GC.KeepAlive(this);
            return (Graphic3d_NameOfTextureEnv)__ret;
        }

        /// <summary>
        /// Hides the base NumberOfTextures; the count comes from Module1.aoka.
        /// </summary>
        public static new int NumberOfTextures()
        {
            return global::Module1.aoka();
        }

        public static new unsafe Graphic3d_TextureEnv CreateDowncasted(global::Graphic3d_TextureEnv* instance)
        {
            return new Graphic3d_TextureEnv(instance);
        }
    }
}
