namespace TELVIBEX.Occt
{
    /// <summary>
    /// Projection of a 3d curve on a plane
    /// A plane that is not a gp_Pln, but any Adaptor3d_Surface
    /// </summary>  
    public sealed unsafe partial class ProjLib_ProjectOnPlane : Adaptor3d_Curve
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe ProjLib_ProjectOnPlane(global::ProjLib_ProjectOnPlane* nativeInstance) : base((global::Adaptor3d_Curve*)nativeInstance)
        {
        }

        /// <summary>
        /// Reinterprets the base curve pointer as this projection type.
        /// </summary>
        public global::ProjLib_ProjectOnPlane* NativeInstance
        {
            get { return (global::ProjLib_ProjectOnPlane*)_NativeInstance; }
        }

        /// <summary>
        /// Wraps an existing native pointer; no native object is created.
        /// </summary>
        public static ProjLib_ProjectOnPlane CreateDowncasted(global::ProjLib_ProjectOnPlane* instance)
        {
            return new ProjLib_ProjectOnPlane(instance);
        }
    }
}
