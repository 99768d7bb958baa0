using System;
using System.Diagnostics.CodeAnalysis;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// This class implements methods for edges construction, useful to a lot of modeling operations.
    /// With any diagnostic returns an empty edge or raises an exception.
    /// </summary>
    public sealed unsafe class BRepLib_MakeEdge2d : BRepLib_MakeShape
    {
        /// <summary>
        /// Returns the native object handle.
        /// </summary>
        public new global::BRepLib_MakeEdge2d* NativeInstance => (global::BRepLib_MakeEdge2d*)_NativeInstance;

        /// <summary>
        /// Returns the error status.
        /// </summary>
        public BRepLib_EdgeError Error()
        {
            // The cast maps by number, so the managed BRepLib_EdgeError must keep the native
            // values. BRepLib_MakeEdge uses the same enum.
            global::BRepLib_EdgeError ret = Module1.alhc(NativeInstance);
            GC.KeepAlive(this);
            return (BRepLib_EdgeError) ret;
        }
    }
}
