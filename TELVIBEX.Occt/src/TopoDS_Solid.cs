using System.Runtime.CompilerServices;
using TELVIBEX.Occt;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Managed wrapper for TopoDS_Solid
    /// </summary>
    public sealed partial class TopoDS_Solid : TopoDS_Shape
    {
        /// <summary>
        /// Native instance of TopoDS_Solid
        /// </summary>
        internal unsafe new global::TopoDS_Solid* NativeInstance { get => (global::TopoDS_Solid*)base.NativeInstance; }
    }
}
