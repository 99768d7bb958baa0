using System.Runtime.CompilerServices;
using TELVIBEX.Occt;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Managed wrapper for TopoDS_Shape
    /// </summary>
    public partial class TopoDS_Shape : NativeShapeHandle
    {
        /// <summary>
        /// Initializes a wrapper that does not own the native instance
        /// </summary>
        /// <param name="nativeInstance">Native instance</param>
        internal unsafe TopoDS_Shape(ref global::TopoDS_Shape nativeInstance) : base((global::TopoDS_Shape*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }
        
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        /// <param name="nativeInstance">Native instance pointer</param>
        internal unsafe TopoDS_Shape(global::TopoDS_Shape* nativeInstance) : base(nativeInstance, true)
        {
        }
        
        /// <summary>
        /// Native instance of TopoDS_Shape
        /// </summary>
        internal unsafe global::TopoDS_Shape* NativeInstance { get => _NativeInstance; }
    }
}
