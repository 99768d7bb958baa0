using System.Runtime.CompilerServices;
using TELVIBEX.Occt;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Managed wrapper for TopoDS_TCompSolid
    /// </summary>
    public sealed partial class TopoDS_TCompSolid : TopoDS_TShape
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe TopoDS_TCompSolid(global::TopoDS_TCompSolid* nativeInstance) : base((global::TopoDS_TShape*)nativeInstance)
        {
        }

        /// <summary>
        /// Native instance of TopoDS_TCompSolid
        /// </summary>
        public unsafe new global::TopoDS_TCompSolid* NativeInstance { get => (global::TopoDS_TCompSolid*)base.NativeInstance; }
        
        /// <summary>
        /// Creates a new instance from native pointer
        /// </summary>
        public static unsafe TopoDS_TCompSolid CreateDowncasted(global::TopoDS_TCompSolid* instance)
        {
            // No null test and no type test, so the caller must already know the pointer is a
            // TCompSolid. TopoDS_TShape.CreateDowncasted tests the type first.
            return new TopoDS_TCompSolid(instance);
        }
    }
}
