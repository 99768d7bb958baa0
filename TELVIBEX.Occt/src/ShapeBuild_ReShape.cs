namespace TELVIBEX.Occt
{
    #pragma warning disable 1591

    /// <summary>
    /// <para>This class tool to store modifications of shapes in common context.</para>
    /// </summary>
    public sealed partial class ShapeBuild_ReShape : BRepTools_ReShape
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe ShapeBuild_ReShape(global::ShapeBuild_ReShape* nativeInstance) : base((global::BRepTools_ReShape*)nativeInstance)
        {
        }

        /// <summary>
        /// The new modifier hides the base property. The same native pointer is reinterpreted as
        /// ShapeBuild_ReShape.
        /// </summary>
        public new unsafe global::ShapeBuild_ReShape* NativeInstance
        {
            get
            {
                return (global::ShapeBuild_ReShape*) _NativeInstance;
            }
        }


        /// <summary>
        /// <para>Creates explicit wrapper for instance of downcasted type.</para>
        /// </summary>
        public static new unsafe ShapeBuild_ReShape CreateDowncasted(global::ShapeBuild_ReShape* instance)
        {
            // Hides the base factory so that a ShapeBuild_ReShape pointer gets a wrapper of this
            // type, not the base type.
            return new ShapeBuild_ReShape(instance);
        }
    }
}
