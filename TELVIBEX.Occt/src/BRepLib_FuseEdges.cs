using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Tool to fuse edges together to make simpler and smoother shapes. Merges
    /// successive edges when the result edge has a geometric representation.
    /// </summary>
    public sealed unsafe class BRepLib_FuseEdges : FuseEdgesBase
    {
        /// <summary>
        /// Initializes a new instance over an existing native object.
        /// </summary>
        public BRepLib_FuseEdges(global::BRepLib_FuseEdges* nativeInstance) : base(nativeInstance, false)
        {
        }

        /// <summary>
        /// Initializes a new instance over an existing native object.
        /// </summary>
        public BRepLib_FuseEdges(global::BRepLib_FuseEdges* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
        {
        }

        /// <summary>
        /// Returns the native object handle.
        /// </summary>
        public new global::BRepLib_FuseEdges* NativeInstance => _NativeInstance;

        /// <summary>
        /// Adds sequence of connected edges, which should not be fused. Should be set
        ///                before calling `Perform()`. The new edges that are created in the method have
        ///                to be avoided in some cases. When the resulting edge is C0-continuous 1) if the three edges
        ///                have Single Continuity we consider two first edges have the same continuity; 2) if one of the three edges
        ///                has higher edge continuity form edge we consider other edges have the same continuity.
        ///                [in] theEdge = Edges which should not be fused.
        /// </summary>
        /// <param name="theMapEdg">(Map of TopoDS_Shape)</param>
        public void AvoidEdges(TopTools_IndexedMapOfShape theMapEdg)
        {
            // Call this before Perform(). A null theMapEdg throws NullReferenceException here,
            // before anything reaches the native side.
            Module1.alhu(NativeInstance, theMapEdg.NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Set concatenation possibility for B-splines.
        /// </summary>
        public void SetConcatBSpl()
        {
            // Same as SetConcatBSpl(true). Both overloads go through alht.
            Module1.alht(NativeInstance, true);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Set concatenation possibility for B-splines.
        /// </summary>
        /// <param name="theConcatBSpl">(True or False.)</param>
        public void SetConcatBSpl([MarshalAs(UnmanagedType.U1)] bool theConcatBSpl)
        {
            // The caller's flag is forwarded to alht as given.
            Module1.alht(NativeInstance, theConcatBSpl);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns the list of lists of new edges in the form of map with index.
        ///                Each list contains edges created by fusion of edges from corresponding
        ///                list in `myMapLstEdg`.
        ///                Returns `ChronologicalMap` of lists of new edges.
        /// </summary>
        /// <param name="theMapLstEdg">(Map of List of Shape)</param>
        public void Edges(TopTools_DataMapOfIntegerListOfShape theMapLstEdg)
        {
            // Results come back only through theMapLstEdg, since the method returns nothing. The
            // caller supplies the map, and a null map throws before the native call.
            Module1.alhs(NativeInstance, theMapLstEdg.NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns the map of new edges with their old edges.
        /// </summary>
        /// <param name="theMapEdg">(Map of Shape)</param>
        public void ResultEdges(TopTools_DataMapOfIntegerShape theMapEdg)
        {
            // The caller supplies theMapEdg to receive the result. A null map throws before alhr
            // runs.
            Module1.alhr(NativeInstance, theMapEdg.NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns a map of new faces with their old faces.
        /// </summary>
        /// <param name="theMapFac">(Map of Shape)</param>
        public void Faces(TopTools_DataMapOfShapeShape theMapFac)
        {
            // The caller supplies theMapFac to receive the result. A null map throws before alhq
            // runs.
            Module1.alhq(NativeInstance, theMapFac.NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Computes the number of vertices to create in the new edges.
        /// </summary>
        public int NbVertices()
        {
            // The count is taken from alho before KeepAlive, so the wrapper stays reachable until
            // the native call has returned.
            int ret = Module1.alho(NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Performs the operation.
        /// </summary>
        public void Perform()
        {
            // AvoidEdges and SetConcatBSpl must be called before this. Edges, ResultEdges and
            // Faces are read after it.
            Module1.alhn(NativeInstance);
            GC.KeepAlive(this);
        }
    }
}
