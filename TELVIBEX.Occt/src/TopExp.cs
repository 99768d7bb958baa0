namespace TELVIBEX.Occt
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// A group of utility services for topology exploration.
    /// Used to create sub-shapes and ancestors lists,
    /// and give access to the vertices of an edge.
    /// 
    /// </summary>
    public sealed partial class TopExp : TELVIBEX.Occt.NativeWrapper5
    {

        /// <summary>
        /// Non-owning wrapper: deleteOnFinalize is false, so Dispose only clears the pointer and
        /// never passes it to Module1.aiop. Whoever created the native TopExp must free it.
        /// </summary>
        internal unsafe TopExp(global::TopExp* nativeInstance) : base(nativeInstance, false)
        {
        }

        /// <summary>
        /// Borrowing wrapper over the storage behind the ref. Unsafe.AsPointer does not pin, so that
        /// storage must stay at a fixed address for as long as this wrapper lives. Dispose never
        /// hands that address to Module1.aiop.
        /// </summary>
        internal unsafe TopExp(ref global::TopExp nativeInstance) : base((global::TopExp*)System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), false)
        {
        }

        /// <summary>
        /// Returns the encapsulated native pointer.
        /// </summary>
        internal unsafe global::TopExp* NativeInstance
        {
            get
            {
                // This becomes null after Dispose, so a copy taken earlier must not be used past
                // that point.
                return this._NativeInstance;
            }
        }


        /// <summary>
        /// Enters into the map M all the subshapes of S,
        /// including S itself, if they are not already in the map M.
        /// 
        ///                == TopExp:MapShapes_1
        /// </summary>
        public static unsafe void MapShapes(TELVIBEX.Occt.TopoDS_Shape S, TELVIBEX.Occt.TopTools_MapOfShape M)
        {
            // Both cumOri and cumLoc are passed as true, so this call matches the four-argument
            // overload called with true, true.
            global::Module1.arkl((global::TopoDS_Shape*)S.NativeInstance, (global::TopTools_MapOfShape*)M.NativeInstance, true/*default value*/, true/*default value*/);
        }

        /// <summary>
        /// similar to previous function;
        /// cumOri = True adds the shape and its subshapes with an orientation
        /// composed with that of the shape containing it.
        /// For example, if edge E has the REVERSED orientation in wire W,
        /// and vertex V has the FORWARD orientation in E,
        /// V will be stored REVERSED.
        /// 
        ///                == TopExp:MapShapes_2
        /// </summary>
        public static unsafe void MapShapes(TELVIBEX.Occt.TopoDS_Shape S, TELVIBEX.Occt.TopTools_MapOfShape M, [MarshalAs(UnmanagedType.U1)] bool cumOri)
        {
            // cumLoc is fixed to true, so with cumOri false locations are still composed but
            // orientations are not.
            global::Module1.arkl((global::TopoDS_Shape*)S.NativeInstance, (global::TopTools_MapOfShape*)M.NativeInstance, cumOri, true/*default value*/);
        }

        /// <summary>
        /// similar to previous function;
        /// cumOri = False and cumLoc = True adds the shape and its subshapes with
        /// a location composed with that of the shape containing it.
        /// cumOri = True and cumLoc = True adds the shape and its subshapes with
        /// an orientation and a location composed with those of the shape
        /// containing it.
        /// For example, if edge E has the 1, REVERSED orientation in wire W, and
        /// vertex V has the 2, FORWARD orientation in E, V will be stored REVERSED
        /// and with the composition of locations 1 and 2.
        /// 
        ///                == TopExp:MapShapes_3
        /// </summary>
        public static unsafe void MapShapes(TELVIBEX.Occt.TopoDS_Shape S, TELVIBEX.Occt.TopTools_MapOfShape M, [MarshalAs(UnmanagedType.U1)] bool cumOri, [MarshalAs(UnmanagedType.U1)] bool cumLoc)
        {
            // NativeInstance is read from each argument here, so a null S or M throws before any
            // native work starts.
            global::Module1.arkl((global::TopoDS_Shape*)S.NativeInstance, (global::TopTools_MapOfShape*)M.NativeInstance, cumOri, cumLoc);
        }

        /// <summary>
        /// Enters into the map M all the subshapes of S,
        /// including S itself, if they are not already in the map M.
        /// 
        ///                == TopExp:MapShapes_4
        /// </summary>
        public static unsafe void MapShapes(TELVIBEX.Occt.TopoDS_Shape S, TELVIBEX.Occt.TopTools_IndexedMapOfShape M)
        {
            // An indexed map numbers entries from 1 in the order they are first added, so a shape
            // already in M keeps its index.
            global::Module1.arkl((global::TopoDS_Shape*)S.NativeInstance, (global::TopTools_IndexedMapOfShape*)M.NativeInstance, true/*default value*/, true/*default value*/);
        }

        /// <summary>
        /// similar to previous function;
        /// cumOri = True adds the shape and its subshapes with an orientation
        /// composed with that of the shape containing it.
        /// For example, if edge E has the REVERSED orientation in wire W,
        /// and vertex V has the FORWARD orientation in E,
        /// V will be stored REVERSED.
        /// 
        ///                == TopExp:MapShapes_5
        /// </summary>
        public static unsafe void MapShapes(TELVIBEX.Occt.TopoDS_Shape S, TELVIBEX.Occt.TopTools_IndexedMapOfShape M, [MarshalAs(UnmanagedType.U1)] bool cumOri)
        {
            // cumLoc is fixed to true, as in the plain map overload.
            global::Module1.arkl((global::TopoDS_Shape*)S.NativeInstance, (global::TopTools_IndexedMapOfShape*)M.NativeInstance, cumOri, true/*default value*/);
        }

        /// <summary>
        /// similar to previous function;
        /// cumOri = False and cumLoc = True adds the shape and its subshapes with
        /// a location composed with that of the shape containing it.
        /// cumOri = True and cumLoc = True adds the shape and its subshapes with
        /// an orientation and a location composed with those of the shape
        /// containing it.
        /// For example, if edge E has the 1, REVERSED orientation in wire W, and
        /// vertex V has the 2, FORWARD orientation in E, V will be stored REVERSED
        /// and with the composition of locations 1 and 2.
        /// 
        ///                == TopExp:MapShapes_6
        /// </summary>
        public static unsafe void MapShapes(TELVIBEX.Occt.TopoDS_Shape S, TELVIBEX.Occt.TopTools_IndexedMapOfShape M, [MarshalAs(UnmanagedType.U1)] bool cumOri, [MarshalAs(UnmanagedType.U1)] bool cumLoc)
        {
            // The flags behave as in the plain map overload, but the results go into an indexed
            // map.
            global::Module1.arkl((global::TopoDS_Shape*)S.NativeInstance, (global::TopTools_IndexedMapOfShape*)M.NativeInstance, cumOri, cumLoc);
        }

        /// <summary>
        /// Enters into the map M all the subshapes of the shape S of type T,
        /// including S itself, if they are not already in the map M.
        /// 
        ///                == TopExp:MapShapes_7
        /// </summary>
        public static unsafe void MapShapes(TELVIBEX.Occt.TopoDS_Shape S, TELVIBEX.Occt.TopAbs_ShapeEnum T, TELVIBEX.Occt.TopTools_IndexedMapOfShape M)
        {
            // The cast assumes the managed TopAbs_ShapeEnum values match the native ones one for
            // one. This overload takes no orientation or location flags.
            global::Module1.arkl((global::TopoDS_Shape*)S.NativeInstance, (global::TopAbs_ShapeEnum)T, (global::TopTools_IndexedMapOfShape*)M.NativeInstance);
        }

        /// <summary>
        /// For each subshape of type TS of shape S,
        /// stores in the map M the ancestors of this subshape
        /// of type TA which are in the shape S.
        /// Beware that these shapes can be non topologically connected
        /// to the current subshape.
        /// 
        ///                == TopExp:MapShapesAndAncestors
        /// </summary>
        public static unsafe void MapShapesAndAncestors(TELVIBEX.Occt.TopoDS_Shape S, TELVIBEX.Occt.TopAbs_ShapeEnum TS, TELVIBEX.Occt.TopAbs_ShapeEnum TA, TELVIBEX.Occt.TopTools_IndexedDataMapOfShapeListOfShape M)
        {
            // TS selects the key type and TA the type collected in each key's list. Both casts
            // rely on the same one-for-one enum values.
            global::Module1.arkk((global::TopoDS_Shape*)S.NativeInstance, (global::TopAbs_ShapeEnum)TS, (global::TopAbs_ShapeEnum)TA, (global::TopTools_IndexedDataMapOfShapeListOfShape*)M.NativeInstance);
        }

        /// <summary>
        /// For each subshape of type TS of shape S,
        /// stores in the map M the ancestors of this subshape
        /// of type TA which are in the shape S.
        /// compare to a TopTools_MapOfShape.
        /// Only different ancestors are stored.
        /// if useOrientation=Standard_True, ancestors with the same TShape but
        /// different Orientation are considered different
        /// Beware that these shapes can be non topologically connected
        /// to the current subshape.
        /// 
        ///                == TopExp:MapShapesAndUniqueAncestors
        /// </summary>
        public static unsafe void MapShapesAndUniqueAncestors(TELVIBEX.Occt.TopoDS_Shape S, TELVIBEX.Occt.TopAbs_ShapeEnum TS, TELVIBEX.Occt.TopAbs_ShapeEnum TA, TELVIBEX.Occt.TopTools_IndexedDataMapOfShapeListOfShape M)
        {
            // useOrientation defaults to false, so ancestors that differ only in orientation are
            // stored once.
            global::Module1.arkj((global::TopoDS_Shape*)S.NativeInstance, (global::TopAbs_ShapeEnum)TS, (global::TopAbs_ShapeEnum)TA, (global::TopTools_IndexedDataMapOfShapeListOfShape*)M.NativeInstance, false/*default value*/);
        }

        /// <summary>
        /// For each subshape of type TS of shape S,
        /// stores in the map M the ancestors of this subshape
        /// of type TA which are in the shape S.
        /// compare to a TopTools_MapOfShape.
        /// Only different ancestors are stored.
        /// if useOrientation=Standard_True, ancestors with the same TShape but
        /// different Orientation are considered different
        /// Beware that these shapes can be non topologically connected
        /// to the current subshape.
        /// 
        ///                == TopExp:MapShapesAndUniqueAncestors
        /// </summary>
        public static unsafe void MapShapesAndUniqueAncestors(TELVIBEX.Occt.TopoDS_Shape S, TELVIBEX.Occt.TopAbs_ShapeEnum TS, TELVIBEX.Occt.TopAbs_ShapeEnum TA, TELVIBEX.Occt.TopTools_IndexedDataMapOfShapeListOfShape M, [MarshalAs(UnmanagedType.U1)] bool useOrientation)
        {
            // With useOrientation true, the same ancestor reached with two orientations gives two
            // list entries.
            global::Module1.arkj((global::TopoDS_Shape*)S.NativeInstance, (global::TopAbs_ShapeEnum)TS, (global::TopAbs_ShapeEnum)TA, (global::TopTools_IndexedDataMapOfShapeListOfShape*)M.NativeInstance, useOrientation);
        }

        /// <summary>
        /// Returns the vertices of the wire oriented to FORWARD.
        /// </summary>
        public static unsafe void Vertices(TELVIBEX.Occt.TopoDS_Wire W, TELVIBEX.Occt.TopoDS_Vertex Vfirst, TELVIBEX.Occt.TopoDS_Vertex Vlast)
        {
            // Vfirst and Vlast are outputs written through their native pointers, so both must be
            // existing vertex wrappers. A null argument throws here, before the native call.
            global::Module1.arkg((global::TopoDS_Wire*)W.NativeInstance, (global::TopoDS_Vertex*)Vfirst.NativeInstance, (global::TopoDS_Vertex*)Vlast.NativeInstance);
        }

        /// <summary>
        /// Returns the first and last vertex of the edge,
        /// oriented FORWARD.
        /// This edge should be oriented FORWARD or REVERSED.
        /// 
        ///                == TopExp:Vertices_1
        /// </summary>
        public static unsafe void Vertices(TELVIBEX.Occt.TopoDS_Edge E, TELVIBEX.Occt.TopoDS_Vertex Vfirst, TELVIBEX.Occt.TopoDS_Vertex Vlast)
        {
            // CumOri defaults to false, so the returned vertices are not composed with the
            // orientation of E.
            global::Module1.arkg((global::TopoDS_Edge*)E.NativeInstance, (global::TopoDS_Vertex*)Vfirst.NativeInstance, (global::TopoDS_Vertex*)Vlast.NativeInstance, false/*default value*/);
        }

        /// <summary>
        /// Returns the first and last vertex of the edge, oriented FORWARD.
        /// This edge can be oriented FORWARD, REVERSED, INTERNAL, or EXTERNAL.
        /// Vertices oriented either INTERNAL or EXTERNAL will contain these
        /// orientations. CumOri == Standard_True, composes the orientation of
        /// the vertices with the orientation of the parent edge.
        /// 
        ///                == TopExp:Vertices_2
        /// </summary>
        public static unsafe void Vertices(TELVIBEX.Occt.TopoDS_Edge E, TELVIBEX.Occt.TopoDS_Vertex Vfirst, TELVIBEX.Occt.TopoDS_Vertex Vlast, [MarshalAs(UnmanagedType.U1)] bool CumOri)
        {
            // The outputs are written in place as in the wire overload, so Vfirst and Vlast must
            // already exist.
            global::Module1.arkg((global::TopoDS_Edge*)E.NativeInstance, (global::TopoDS_Vertex*)Vfirst.NativeInstance, (global::TopoDS_Vertex*)Vlast.NativeInstance, CumOri);
        }

        /// <summary>
        /// Returns true if E1 and E2 have a common vertex.
        /// This vertex is returned in V (V refers to a copy of the common
        /// vertex contained in both E1 and E2).
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static unsafe bool CommonVertex(TELVIBEX.Occt.TopoDS_Edge E1, TELVIBEX.Occt.TopoDS_Edge E2, TELVIBEX.Occt.TopoDS_Vertex V)
        {
            // V is written through its native pointer, so it must be an existing wrapper. Read it
            // only when the result is true.
            return global::Module1.arkf((global::TopoDS_Edge*)E1.NativeInstance, (global::TopoDS_Edge*)E2.NativeInstance, (global::TopoDS_Vertex*)V.NativeInstance);
        }
    }
}
