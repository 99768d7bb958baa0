/*
 * Wraps a native Graphic3d_TransformPersScaledAbove pointer under the Graphic3d_TransformPers
 * base, exposing the stored pointer with its own type and a factory that wraps a given pointer.
 */
namespace TELVIBEX.Occt
{
    public sealed unsafe partial class Graphic3d_TransformPersScaledAbove : Graphic3d_TransformPers
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe Graphic3d_TransformPersScaledAbove(global::Graphic3d_TransformPersScaledAbove* nativeInstance) : base((global::Graphic3d_TransformPers*)nativeInstance)
        {
        }

        public global::Graphic3d_TransformPersScaledAbove* NativeInstance
        {
            get { return ((global::Graphic3d_TransformPersScaledAbove*)_NativeInstance); }
        }
        public static Graphic3d_TransformPersScaledAbove CreateDowncasted(global::Graphic3d_TransformPersScaledAbove* instance)
        {
            // No null check is made, so a null pointer yields a wrapper whose NativeInstance is
            // null.
            return new Graphic3d_TransformPersScaledAbove(((global::Graphic3d_TransformPersScaledAbove*)(instance)));
        }
    }
}
