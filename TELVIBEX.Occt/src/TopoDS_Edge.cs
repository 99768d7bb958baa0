using System.Runtime.CompilerServices;
using TELVIBEX.Occt;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Managed wrapper for TopoDS_Edge
    /// </summary>
    public sealed partial class TopoDS_Edge : TopoDS_Shape
    {
        /// <summary>
        /// Native instance of TopoDS_Edge
        /// </summary>
        internal unsafe new global::TopoDS_Edge* NativeInstance { get => (global::TopoDS_Edge*)base.NativeInstance; }
    }
}
