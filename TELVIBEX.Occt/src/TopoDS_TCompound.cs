using System.Runtime.CompilerServices;
using TELVIBEX.Occt;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Managed wrapper for TopoDS_TCompound
    /// </summary>
    public sealed partial class TopoDS_TCompound : TopoDS_TShape
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe TopoDS_TCompound(global::TopoDS_TCompound* nativeInstance) : base((global::TopoDS_TShape*)nativeInstance)
        {
        }

        /// <summary>
        /// Native instance of TopoDS_TCompound
        /// </summary>
        public unsafe new global::TopoDS_TCompound* NativeInstance { get => (global::TopoDS_TCompound*)base.NativeInstance; }
        
        /// <summary>
        /// Creates a new instance from native pointer
        /// </summary>
        public static unsafe TopoDS_TCompound CreateDowncasted(global::TopoDS_TCompound* instance)
        {
            // No null test and no type test, so the caller must already know the pointer is a
            // TCompound. TopoDS_TShape.CreateDowncasted tests the type before constructing one.
            return new TopoDS_TCompound(instance);
        }
    }
}
