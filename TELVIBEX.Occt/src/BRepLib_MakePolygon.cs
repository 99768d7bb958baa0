using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// This class implements methods for polygon construction, useful to a lot of modeling operations.
    /// </summary>
    public sealed unsafe class BRepLib_MakePolygon : BRepLib_MakeShape
    {
        /// <summary>
        /// Returns the native object handle.
        /// </summary>
        public new global::BRepLib_MakePolygon* NativeInstance => (global::BRepLib_MakePolygon*)_NativeInstance;

        /// <summary>
        /// Adds the vertex V to the polygon under construction. The edge is automatically built.
        /// Exceptions
        /// IsDone or Error deliver "a - LessPoints" when the Polygon already
        /// contains two Vertices.
        /// </summary>
        /// <param name="V">(Vertex (Vertex))</param>
        public void Add(TopoDS_Vertex V)
        {
            // The native side builds the edge to the previous vertex. A null V throws before that
            // happens.
            Module1.algr(NativeInstance, V.NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns true if at least one Vertex has been added.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool Added()
        {
            // False on a fresh polygon, and true after the first Add.
            bool ret = Module1.algq(NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Closes the polygon if open (adds the first vertex as a new one).
        /// Exceptions
        /// Standard_DomainError if the polygon contains less than two vertices.
        /// </summary>
        public void Close()
        {
            // The polygon needs at least two vertices, or Standard_DomainError is raised. Closing
            // adds the first vertex again as the last one.
            Module1.algp(NativeInstance);
            GC.KeepAlive(this);
        }
    }
}
