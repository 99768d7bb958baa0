using System;
using System.Diagnostics.CodeAnalysis;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// This class implements methods for edges construction, useful to a lot of modeling operations.
    /// With any diagnostic returns an empty edge or raises an exception.
    /// </summary>
    public sealed unsafe class BRepLib_MakeEdge : BRepLib_MakeShape
    {
        /// <summary>
        /// Returns the native object handle.
        /// </summary>
        public new global::BRepLib_MakeEdge* NativeInstance => (global::BRepLib_MakeEdge*)_NativeInstance;

        /// <summary>
        /// Returns the error status.
        /// </summary>
        public BRepLib_EdgeError Error()
        {
            // The cast keeps the numeric value, so BRepLib_EdgeError must number its members as
            // the native enum does.
            global::BRepLib_EdgeError ret = Module1.alhi(NativeInstance);
            GC.KeepAlive(this);
            return (BRepLib_EdgeError) ret;
        }
    }
}
