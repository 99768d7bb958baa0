using System.Runtime.CompilerServices;
using TELVIBEX.Occt;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Managed wrapper for TopoDS_Wire
    /// </summary>
    public sealed partial class TopoDS_Wire : TopoDS_Shape
    {
        /// <summary>
        /// Native instance of TopoDS_Wire
        /// </summary>
        internal unsafe new global::TopoDS_Wire* NativeInstance { get => (global::TopoDS_Wire*)base.NativeInstance; }
    }
}
