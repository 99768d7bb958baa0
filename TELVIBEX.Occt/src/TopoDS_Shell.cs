using System.Runtime.CompilerServices;
using TELVIBEX.Occt;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Managed wrapper for TopoDS_Shell
    /// </summary>
    public sealed partial class TopoDS_Shell : TopoDS_Shape
    {
        /// <summary>
        /// Native instance of TopoDS_Shell
        /// </summary>
        internal unsafe new global::TopoDS_Shell* NativeInstance { get => (global::TopoDS_Shell*)base.NativeInstance; }
    }
}
