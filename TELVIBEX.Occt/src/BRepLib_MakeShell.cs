using System;
using System.Diagnostics.CodeAnalysis;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// This class implements methods for shell construction, useful to a lot of modeling operations.
    /// Returns an empty shell if diagnostic conditions are not accomplished.
    /// </summary>
    public sealed unsafe class BRepLib_MakeShell : BRepLib_MakeShape
    {
        /// <summary>
        /// Returns the native object handle.
        /// </summary>
        public new global::BRepLib_MakeShell* NativeInstance => (global::BRepLib_MakeShell*)_NativeInstance;

        /// <summary>
        /// Returns the error status.
        /// </summary>
        public BRepLib_ShellError Error()
        {
            // The cast keeps the number as is, so BRepLib_ShellError must share the native values.
            // On failure the shell is empty, and this tells why.
            global::BRepLib_ShellError ret = Module1.algi(NativeInstance);
            GC.KeepAlive(this);
            return (BRepLib_ShellError) ret;
        }
    }
}
