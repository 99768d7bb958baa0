/*
 * Wraps a native 2D texture. CreateDowncasted picks the most specific managed wrapper for a native
 * pointer, and NumberOfTextures and Name are forwarded to Module1.
 */
namespace TELVIBEX.Occt
{
    public partial class Graphic3d_Texture2D : Graphic3d_TextureMap
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe Graphic3d_Texture2D(global::Graphic3d_Texture2D* nativeInstance) : base((global::Graphic3d_TextureMap*)nativeInstance)
        {
        }

        public unsafe global::Graphic3d_Texture2D* NativeInstance
        {
            get
            {
                return (global::Graphic3d_Texture2D*)_NativeInstance;
            }
        }

        /// <summary>
        /// Static; it hides the base member and returns Module1.aojd.
        /// </summary>
        public static new int NumberOfTextures()
        {
            return global::Module1.aojd();
        }

        public unsafe Graphic3d_NameOfTexture2D Name()
        {
            global::Graphic3d_NameOfTexture2D __ret = global::Module1.aojb((global::Graphic3d_Texture2D*)_NativeInstance);
            System.GC.KeepAlive(this);
            return (Graphic3d_NameOfTexture2D)__ret;
        }

        /// <summary>
        /// A null pointer returns null. Otherwise the aoiz check runs first and gives
        /// Graphic3d_MediaTexture, then the aoiy check gives Graphic3d_Texture2Dplane, and a plain
        /// Graphic3d_Texture2D is the fallback. Because the first match wins, a pointer that passes
        /// both checks becomes a media texture.
        /// </summary>
        public static new unsafe Graphic3d_Texture2D CreateDowncasted(global::Graphic3d_Texture2D* instance)
        {
            if (instance == null)
            {
                return null;
            }

            if (global::Module1.ajbs((global::Standard_Transient*)instance, global::Module1.aoiz()))
            {
                return new Graphic3d_MediaTexture((global::Graphic3d_MediaTexture*)instance);
            }

            if (global::Module1.ajbs((global::Standard_Transient*)instance, global::Module1.aoiy()))
            {
                return new Graphic3d_Texture2Dplane((global::Graphic3d_Texture2Dplane*)instance);
            }

            return new Graphic3d_Texture2D(instance);
        }
    }
}
