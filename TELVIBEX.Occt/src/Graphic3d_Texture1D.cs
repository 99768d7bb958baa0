/*
 * Wraps a native 1D texture. CreateDowncasted picks the most specific managed wrapper for a native
 * pointer, and Name and NumberOfTextures are forwarded to Module1.
 */
namespace TELVIBEX.Occt
{
    public partial class Graphic3d_Texture1D : Graphic3d_TextureMap
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe Graphic3d_Texture1D(global::Graphic3d_Texture1D* nativeInstance) : base((global::Graphic3d_TextureMap*)nativeInstance)
        {
        }

        public unsafe global::Graphic3d_Texture1D* NativeInstance
        {
            get
            {
                return (global::Graphic3d_Texture1D*)_NativeInstance;
            }
        }

        public unsafe Graphic3d_NameOfTexture1D Name()
        {
            global::Graphic3d_NameOfTexture1D __ret = global::Module1.aoit((global::Graphic3d_Texture1D*)_NativeInstance);
            System.GC.KeepAlive(this);
            return (Graphic3d_NameOfTexture1D)__ret;
        }

        /// <summary>
        /// Static and instance-independent; it hides the base member of the same name and returns
        /// Module1.aois.
        /// </summary>
        public static new int NumberOfTextures()
        {
            return global::Module1.aois();
        }

        /// <summary>
        /// A null pointer returns null. Otherwise Module1.ajbs is first asked with aoiq's value,
        /// which gives Graphic3d_Texture1Dmanual, and then with aoip's value, which gives
        /// Graphic3d_Texture1Dsegment. A plain Graphic3d_Texture1D is built only if both answers
        /// are false.
        /// </summary>
        public static new unsafe Graphic3d_Texture1D CreateDowncasted(global::Graphic3d_Texture1D* instance)
        {
            if (instance == null)
            {
                return null;
            }

            if (global::Module1.ajbs((global::Standard_Transient*)instance, global::Module1.aoiq()))
            {
                return new Graphic3d_Texture1Dmanual((global::Graphic3d_Texture1Dmanual*)instance);
            }

            if (global::Module1.ajbs((global::Standard_Transient*)instance, global::Module1.aoip()))
            {
                return new Graphic3d_Texture1Dsegment((global::Graphic3d_Texture1Dsegment*)instance);
            }

            return new Graphic3d_Texture1D(instance);
        }
    }
}
