using System.Runtime.CompilerServices;
using TELVIBEX.Occt;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Managed wrapper for TopoDS_CompSolid
    /// </summary>
    public sealed partial class TopoDS_CompSolid : TopoDS_Shape
    {
        /// <summary>
        /// Native instance of TopoDS_CompSolid
        /// </summary>
        public unsafe new global::TopoDS_CompSolid* NativeInstance { get => (global::TopoDS_CompSolid*)base.NativeInstance; }
    }
}
