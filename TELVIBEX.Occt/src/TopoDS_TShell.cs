using System.Runtime.CompilerServices;
using TELVIBEX.Occt;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Managed wrapper for TopoDS_TShell
    /// </summary>
    public sealed partial class TopoDS_TShell : TopoDS_TShape
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe TopoDS_TShell(global::TopoDS_TShell* nativeInstance) : base((global::TopoDS_TShape*)nativeInstance)
        {
        }

        /// <summary>
        /// Native instance of TopoDS_TShell
        /// </summary>
        public unsafe new global::TopoDS_TShell* NativeInstance { get => (global::TopoDS_TShell*)base.NativeInstance; }
        
        /// <summary>
        /// Creates a new instance from native pointer
        /// </summary>
        public static unsafe TopoDS_TShell CreateDowncasted(global::TopoDS_TShell* instance)
        {
            // No null test and no type test, so the caller must already know the pointer is a
            // TShell. TopoDS_TShape.CreateDowncasted tests the type first.
            return new TopoDS_TShell(instance);
        }
    }
}
