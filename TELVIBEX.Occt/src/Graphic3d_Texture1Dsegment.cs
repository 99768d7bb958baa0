/*
 * Wraps a native segment-based 1D texture and adds a segment setter;
 * Graphic3d_Texture1D.CreateDowncasted builds this type when its second check succeeds.
 */
namespace TELVIBEX.Occt
{
    public sealed partial class Graphic3d_Texture1Dsegment : Graphic3d_Texture1D
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe Graphic3d_Texture1Dsegment(global::Graphic3d_Texture1Dsegment* nativeInstance) : base((global::Graphic3d_Texture1D*)nativeInstance)
        {
        }

        public unsafe global::Graphic3d_Texture1Dsegment* NativeInstance
        {
            get
            {
                return (global::Graphic3d_Texture1Dsegment*)_NativeInstance;
            }
        }

        /// <summary>
        /// The six floats go to Module1.aoim in argument order, first point then second point, with
        /// no managed validation.
        /// </summary>
        public unsafe void SetSegment(float theX1, float theY1, float theZ1, float theX2, float theY2, float theZ2)
        {
            global::Module1.aoim((global::Graphic3d_Texture1Dsegment*)_NativeInstance, theX1, theY1, theZ1, theX2, theY2, theZ2);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Wraps the pointer as this type with no null or type check.
        /// </summary>
        public static new unsafe Graphic3d_Texture1Dsegment CreateDowncasted(global::Graphic3d_Texture1Dsegment* instance)
        {
            return new Graphic3d_Texture1Dsegment(instance);
        }
    }
}
