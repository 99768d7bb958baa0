using System.Runtime.CompilerServices;
using TELVIBEX.Occt;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Managed wrapper for TopoDS_TSolid
    /// </summary>
    public sealed partial class TopoDS_TSolid : TopoDS_TShape
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe TopoDS_TSolid(global::TopoDS_TSolid* nativeInstance) : base((global::TopoDS_TShape*)nativeInstance)
        {
        }

        /// <summary>
        /// Native instance of TopoDS_TSolid
        /// </summary>
        public unsafe new global::TopoDS_TSolid* NativeInstance { get => (global::TopoDS_TSolid*)base.NativeInstance; }
        
        /// <summary>
        /// Creates a new instance from native pointer
        /// </summary>
        public static unsafe TopoDS_TSolid CreateDowncasted(global::TopoDS_TSolid* instance)
        {
            // No null test and no type test, so the caller must already know the pointer is a
            // TSolid. TopoDS_TShape.CreateDowncasted tests the type first.
            return new TopoDS_TSolid(instance);
        }
    }
}
