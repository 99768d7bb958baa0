using System.Runtime.CompilerServices;
using TELVIBEX.Occt;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Managed wrapper for TopoDS_Face
    /// </summary>
    public sealed partial class TopoDS_Face : TopoDS_Shape
    {
        /// <summary>
        /// Native instance of TopoDS_Face
        /// </summary>
        internal unsafe new global::TopoDS_Face* NativeInstance { get => (global::TopoDS_Face*)base.NativeInstance; }
    }
}
