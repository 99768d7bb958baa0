using System.Runtime.CompilerServices;
using TELVIBEX.Occt;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Managed wrapper for TopoDS_TWire
    /// </summary>
    public sealed partial class TopoDS_TWire : TopoDS_TShape
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe TopoDS_TWire(global::TopoDS_TWire* nativeInstance) : base((global::TopoDS_TShape*)nativeInstance)
        {
        }

        /// <summary>
        /// Native instance of TopoDS_TWire
        /// </summary>
        public unsafe new global::TopoDS_TWire* NativeInstance { get => (global::TopoDS_TWire*)base.NativeInstance; }
        
        /// <summary>
        /// Creates a new instance from native pointer
        /// </summary>
        public static unsafe TopoDS_TWire CreateDowncasted(global::TopoDS_TWire* instance)
        {
            // No null test and no type test, so the caller must already know the pointer is a
            // TWire. TopoDS_TShape.CreateDowncasted tests the type first.
            return new TopoDS_TWire(instance);
        }
    }
}
