using System.Runtime.CompilerServices;
using TELVIBEX.Occt;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Managed wrapper for TopoDS_Compound
    /// </summary>
    public sealed partial class TopoDS_Compound : TopoDS_Shape
    {
        /// <summary>
        /// Native instance of TopoDS_Compound
        /// </summary>
        internal unsafe new global::TopoDS_Compound* NativeInstance { get => (global::TopoDS_Compound*)base.NativeInstance; }
    }
}
