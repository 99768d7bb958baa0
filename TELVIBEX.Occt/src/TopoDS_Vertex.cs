using System.Runtime.CompilerServices;
using TELVIBEX.Occt;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Managed wrapper for TopoDS_Vertex
    /// </summary>
    public sealed partial class TopoDS_Vertex : TopoDS_Shape
    {
        /// <summary>
        /// Native instance of TopoDS_Vertex
        /// </summary>
        internal unsafe new global::TopoDS_Vertex* NativeInstance { get => (global::TopoDS_Vertex*)base.NativeInstance; }
    }
}
