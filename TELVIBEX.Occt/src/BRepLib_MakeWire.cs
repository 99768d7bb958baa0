using System;
using System.Diagnostics.CodeAnalysis;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// This class implements methods for wire construction, useful to a lot of modeling operations.
    /// Returns an empty shell if diagnostic conditions are not accomplished.
    /// - Warning: we describe here the use of methods for wire construction :
    /// Single links between edges are the normal use of the wire as a completed
    /// set of ordered edges.
    /// The operator Add take edges one by one and connects them automaticly
    /// checking the connexion vertices. To build a set with more than one
    /// connected edge you must have several calls of Add.
    /// If a wire is not ordered VERTICES of this wire are set to null shape.
    /// - A first constructor allows to build a wire from a single edge.
    /// - A second constructor allows to build a wire from a set of ordered
    /// single edges (say that a wire is a list of connected edges).
    /// - The third constructor allows to build single links .
    /// </summary>
    public sealed unsafe class BRepLib_MakeWire : BRepLib_MakeShape
    {
        /// <summary>
        /// Returns the native object handle.
        /// </summary>
        public new global::BRepLib_MakeWire* NativeInstance => (global::BRepLib_MakeWire*)_NativeInstance;

        /// <summary>
        /// Adds a new set of connected edges to the wire under construction.
        /// </summary>
        /// <param name="L">(List of ShapePtr)</param>
        public void Add(TopTools_ListOfShape L)
        {
            // All three Add overloads route to alga and differ only in the native type passed.
            // Every edge in L must connect to the wire built so far.
            Module1.alga(NativeInstance, L.NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Adds a new set of connected edges to the wire under construction.
        /// </summary>
        /// <param name="W">(Wire (Wire))</param>
        public void Add(TopoDS_Wire W)
        {
            // The edges of W are added as one connected set. A null W throws before the call.
            Module1.alga(NativeInstance, W.NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Adds a new simple connected edge to the wire under construction.
        /// </summary>
        /// <param name="E">(Edge (Edge))</param>
        public void Add(TopoDS_Edge E)
        {
            // This adds one edge per call. To get a longer chain, call it again and again, with
            // each edge connected to the wire so far.
            Module1.alga(NativeInstance, E.NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns the error status.
        /// </summary>
        public BRepLib_WireError Error()
        {
            // This maps by number into BRepLib_WireError. Check it after the Add calls, since a
            // bad connection gives an empty wire and not an exception.
            global::BRepLib_WireError ret = Module1.alfz(NativeInstance);
            GC.KeepAlive(this);
            return (BRepLib_WireError) ret;
        }
    }
}
