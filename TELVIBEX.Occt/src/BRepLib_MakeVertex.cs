using System.Diagnostics.CodeAnalysis;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// This class implements methods for vertex construction, useful to a lot of modeling operations.
    /// Returns an empty shape if construction failed.
    /// </summary>
    public sealed unsafe class BRepLib_MakeVertex : BRepLib_MakeShape
    {
        /// <summary>
        /// Returns the native object handle.
        /// </summary>
        public new global::BRepLib_MakeVertex* NativeInstance => (global::BRepLib_MakeVertex*)_NativeInstance;
    }
}
