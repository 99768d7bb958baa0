using System;
using System.Diagnostics.CodeAnalysis;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// This class provides deferred Build method.
    /// </summary>
    public unsafe class BRepLib_MakeShape : BRepLib_Command
    {
        /// <summary>
        /// Returns the native object handle.
        /// </summary>
        public new global::BRepLib_MakeShape* NativeInstance => (global::BRepLib_MakeShape*)_NativeInstance;

        /// <summary>
        /// Builds TopoDS_Shape.
        /// </summary>
        public void Build()
        {
            // Every derived maker inherits this one call to alhm.
            Module1.alhm(NativeInstance);
            GC.KeepAlive(this);
        }
    }
}
