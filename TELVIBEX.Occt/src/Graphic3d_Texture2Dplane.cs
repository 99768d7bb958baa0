/*
 * Wraps a native plane-texture object and forwards each setter and the Plane query to a Module1
 * entry point, passing the pointer held in the base class's _NativeInstance field. No state is
 * kept on the managed side. Every call reads or writes the native object directly, so wrappers
 * built over the same pointer see each other's changes.
 */
namespace TELVIBEX.Occt
{
    public sealed unsafe partial class Graphic3d_Texture2Dplane : Graphic3d_Texture2D
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe Graphic3d_Texture2Dplane(global::Graphic3d_Texture2Dplane* nativeInstance) : base((global::Graphic3d_Texture2D*)nativeInstance)
        {
        }

        /// <summary>
        /// Reinterprets the base class's stored pointer as this type without any conversion or
        /// check, so it is null whenever the base holds null.
        /// </summary>
        public global::Graphic3d_Texture2Dplane* NativeInstance
        {
            get { return ((global::Graphic3d_Texture2Dplane*)_NativeInstance); }
        }
        public void SetPlaneS(float A, float B, float C, float D)
        {
            Module1.aoij(((global::Graphic3d_Texture2Dplane*)_NativeInstance), A, B, C, D);
            // Keeps the wrapper reachable until the native call has returned, so the garbage
            // collector cannot finalize it while its pointer is still in use; the other methods
            // end the same way.
            global::System.GC.KeepAlive(this);
        }
        public void SetPlaneT(float A, float B, float C, float D)
        {
            Module1.aoii(((global::Graphic3d_Texture2Dplane*)_NativeInstance), A, B, C, D);
            global::System.GC.KeepAlive(this);
        }
        public void SetPlane(Graphic3d_NameOfTexturePlane thePlane)
        {
            Module1.aoih(((global::Graphic3d_Texture2Dplane*)_NativeInstance), ((global::Graphic3d_NameOfTexturePlane)(thePlane)));
            global::System.GC.KeepAlive(this);
        }
        public void SetScaleS(float theVal)
        {
            Module1.aoig(((global::Graphic3d_Texture2Dplane*)_NativeInstance), theVal);
            global::System.GC.KeepAlive(this);
        }
        public void SetScaleT(float theVal)
        {
            Module1.aoif(((global::Graphic3d_Texture2Dplane*)_NativeInstance), theVal);
            global::System.GC.KeepAlive(this);
        }
        public void SetTranslateS(float theVal)
        {
            Module1.aoie(((global::Graphic3d_Texture2Dplane*)_NativeInstance), theVal);
            global::System.GC.KeepAlive(this);
        }
        public void SetTranslateT(float theVal)
        {
            Module1.aoid(((global::Graphic3d_Texture2Dplane*)_NativeInstance), theVal);
            global::System.GC.KeepAlive(this);
        }
        public void SetRotation(float theVal)
        {
            Module1.aoic(((global::Graphic3d_Texture2Dplane*)_NativeInstance), theVal);
            global::System.GC.KeepAlive(this);
        }
        public Graphic3d_NameOfTexturePlane Plane()
        {
            global::Graphic3d_NameOfTexturePlane __ret = Module1.aoib(((global::Graphic3d_Texture2Dplane*)_NativeInstance));
            global::System.GC.KeepAlive(this);
            // The native enum value is converted to the managed enum by its numeric value.
            return ((Graphic3d_NameOfTexturePlane)(__ret));
        }
        public static Graphic3d_Texture2Dplane CreateDowncasted(global::Graphic3d_Texture2Dplane* instance)
        {
            // Each call builds a new wrapper, so two results over one pointer are distinct
            // objects; the pointer is not checked for null.
            return new Graphic3d_Texture2Dplane(((global::Graphic3d_Texture2Dplane*)(instance)));
        }
    }
}
