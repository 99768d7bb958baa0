using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Provides methods and tools for fixing corrupted wires.<br></br><br></br>ShapeFix_Wire class provides methods and tools to fix corrupted wires (including removing vertices, edges, seams, restoring gaps, reordering edges, etc. and also fixing each edge with help of ShapeFix_Edge and face with help of ShapeFix_Face). Besides it has set of status queries to isolate troubles of concrete wire.<br></br>Main entries is an initial wire and face from which it has been taken, as the wire has to be oriented properly relative to surface normals, and possibly oriented relative to other wires defining internal contour - that is provided by loading all wires of a face by means of ShapeFix_Face. Method Perform allows to fix all existing troubles in a wire with respect to specified precision. Once an individual method is called, it fixes one particular problem, analyzing a wire by this method and sets the status flag of the wire. In general, such methods are called in Perform according to the FixingMode flags, but can be called separately.
    /// </summary>
    public sealed unsafe partial class ShapeFix_Wire : ShapeFix_Root
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal unsafe ShapeFix_Wire(global::ShapeFix_Wire* nativeInstance) : base((global::ShapeFix_Root*)nativeInstance)
        {
        }

        /// <summary>
        /// This is a typed view of the pointer the base holds. Every offset read or written in this
        /// class is relative to it.
        /// </summary>
        internal new global::ShapeFix_Wire* NativeInstance => (global::ShapeFix_Wire*) _NativeInstance;

        /// <summary>
        /// Indicates whether topology (for example, vertices and edges) can be modified for fixing purposes Default value is False.
        /// </summary>
        public bool ModifyTopologyMode
        {
            // The boolean modes are single bytes at offsets 64 to 68. The getter treats any
            // nonzero byte as true, and the setter writes exactly one bool byte, so neighbouring
            // flags are never touched.
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                // Offset 65 must match the native object layout. A wrong offset reads or
                // overwrites another field with no error raised.
                var value = *((byte*) ((nint) _NativeInstance + 65)) != 0;
                GC.KeepAlive(this);
                return value;
            }

            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                *((bool*) ((nint) _NativeInstance + 65)) = value;
                // This keeps the wrapper reachable until the raw memory access is finished, so it
                // cannot be collected mid-access.
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Indicates whether 3d and/or 2d representations of wire can be modified Default value is False for both - wire is not modified.
        /// </summary>
        public bool ModifyGeometryMode
        {
            // ModifyGeometryMode is at offset 64, one byte before ModifyTopologyMode at 65.
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                var value = *((byte*) ((nint) _NativeInstance + 64)) != 0;
                GC.KeepAlive(this);
                return value;
            }

            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                *((bool*) ((nint) _NativeInstance + 64)) = value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Indicates whether list of edges with created curves have to be removed, It is usefull to prevent infinite loop (1 - remove all created curves, 0 - do nothing, -1 - remove restricted list of created curves.
        /// </summary>
        public int ModifyRemoveLoopMode
        {
            // This is a 4-byte int at offset 128, directly before the Fix*Mode block at 132. The
            // value is written with no range check, so any int reaches the native side.
            get
            {
                var value = *((int*) ((nint) _NativeInstance + 128));
                GC.KeepAlive(this);
                return value;
            }

            set
            {
                *((int*) ((nint) _NativeInstance + 128)) = value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// ClosedWireMode is the byte flag at offset 66.
        /// </summary>
        public bool ClosedWireMode
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                var value = *((byte*) ((nint) _NativeInstance + 66)) != 0;
                GC.KeepAlive(this);
                return value;
            }

            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                *((bool*) ((nint) _NativeInstance + 66)) = value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// PreferencePCurveMode is the byte flag at offset 67.
        /// </summary>
        public bool PreferencePCurveMode
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                var value = *((byte*) ((nint) _NativeInstance + 67)) != 0;
                GC.KeepAlive(this);
                return value;
            }

            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                *((bool*) ((nint) _NativeInstance + 67)) = value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Offset 68 holds the last byte flag. The int modes begin at 72, the first 4-byte aligned
        /// offset after byte 68.
        /// </summary>
        public bool FixGapsByRangesMode
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                var value = *((byte*) ((nint) _NativeInstance + 68)) != 0;
                GC.KeepAlive(this);
                return value;
            }

            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                *((bool*) ((nint) _NativeInstance + 68)) = value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Indicates when to perform fixing ordering Default value is 0 (will be fixed only if there is fault).
        /// </summary>
        public int FixReorderMode
        {
            // The modes from FixReorderMode to FixGaps2dMode are 4-byte ints spaced 4 apart, from
            // 132 up to 164 (132 + 8 × 4). Editing one offset without the others would make two
            // properties share a field.
            get
            {
                var value = *((int*) ((nint) _NativeInstance + 132));
                GC.KeepAlive(this);
                return value;
            }

            set
            {
                *((int*) ((nint) _NativeInstance + 132)) = value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Indicates when to perform fixing small edges Default value is 0 (will be fixed only if there is fault).
        /// </summary>
        public int FixSmallMode
        {
            get
            {
                var value = *((int*) ((nint) _NativeInstance + 136));
                GC.KeepAlive(this);
                return value;
            }

            set
            {
                *((int*) ((nint) _NativeInstance + 136)) = value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Indicates when to perform fixing connected edges Default value is 0 (will be fixed only if there is fault).
        /// </summary>
        public int FixConnectedMode
        {
            get
            {
                var value = *((int*) ((nint) _NativeInstance + 140));
                GC.KeepAlive(this);
                return value;
            }

            set
            {
                *((int*) ((nint) _NativeInstance + 140)) = value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Indicates when to perform fixing 3d curves/2d curves/ vertices for edges Default value is 0 (will be fixed only if there is fault).
        /// </summary>
        public int FixEdgeCurvesMode
        {
            get
            {
                var value = *((int*) ((nint) _NativeInstance + 144));
                GC.KeepAlive(this);
                return value;
            }

            set
            {
                *((int*) ((nint) _NativeInstance + 144)) = value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Indicates when to perform fixing degenerated edges Default value is 0 (will be fixed only if there is fault).
        /// </summary>
        public int FixDegeneratedMode
        {
            get
            {
                var value = *((int*) ((nint) _NativeInstance + 148));
                GC.KeepAlive(this);
                return value;
            }

            set
            {
                *((int*) ((nint) _NativeInstance + 148)) = value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Indicates when to perform removing edges with self-intersection Default value is 0 (will be fixed only if there is fault).
        /// </summary>
        public int FixSelfIntersectionMode
        {
            get
            {
                var value = *((int*) ((nint) _NativeInstance + 152));
                GC.KeepAlive(this);
                return value;
            }

            set
            {
                *((int*) ((nint) _NativeInstance + 152)) = value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Indicates when to perform fixing lacking edges Default value is 0 (will be fixed only if there is fault).
        /// </summary>
        public int FixLackingMode
        {
            get
            {
                var value = *((int*) ((nint) _NativeInstance + 156));
                GC.KeepAlive(this);
                return value;
            }

            set
            {
                *((int*) ((nint) _NativeInstance + 156)) = value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Allows user to fix gaps 3d regardeless to FixConnectedMode Default value is -1.
        /// </summary>
        public int FixGaps3dMode
        {
            // Every int mode is stored raw. The properties keep no managed copy, so a read always
            // shows the current native value.
            get
            {
                var value = *((int*) ((nint) _NativeInstance + 160));
                GC.KeepAlive(this);
                return value;
            }

            set
            {
                *((int*) ((nint) _NativeInstance + 160)) = value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Allows user to fix gaps 2d regardeless to FixConnectedMode Default value is -1.
        /// </summary>
        public int FixGaps2dMode
        {
            get
            {
                var value = *((int*) ((nint) _NativeInstance + 164));
                GC.KeepAlive(this);
                return value;
            }

            set
            {
                *((int*) ((nint) _NativeInstance + 164)) = value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Allows user to fix reversed2d regardeless to FixEdgeCurvesMode value Default value is 0.
        /// </summary>
        public int FixReversed2dMode
        {
            // The second int block runs from FixReversed2dMode at 72 to FixTailMode at 124, which
            // is 14 fields of 4 bytes (72 + 13 × 4 = 124).
            get
            {
                var value = *((int*) ((nint) _NativeInstance + 72));
                GC.KeepAlive(this);
                return value;
            }

            set
            {
                *((int*) ((nint) _NativeInstance + 72)) = value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Allows user to fix removing bad pcurves regardless to FixEdgeCurvesMode value Default value is 0.
        /// </summary>
        public int FixRemovePCurveMode
        {
            get
            {
                var value = *((int*) ((nint) _NativeInstance + 76));
                GC.KeepAlive(this);
                return value;
            }

            set
            {
                *((int*) ((nint) _NativeInstance + 76)) = value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Allows user to fix adding pcurve to edge Default value is 0.
        /// </summary>
        public int FixAddPCurveMode
        {
            get
            {
                var value = *((int*) ((nint) _NativeInstance + 80));
                GC.KeepAlive(this);
                return value;
            }

            set
            {
                *((int*) ((nint) _NativeInstance + 80)) = value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Allows user to fix removing bad 3D curve regardless to FixEdgeCurvesMode value Default value is 0.
        /// </summary>
        public int FixRemoveCurve3dMode
        {
            get
            {
                var value = *((int*) ((nint) _NativeInstance + 84));
                GC.KeepAlive(this);
                return value;
            }

            set
            {
                *((int*) ((nint) _NativeInstance + 84)) = value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Allows user to fix adding 3d curve to edge Default value is False.
        /// </summary>
        public int FixAddCurve3dMode
        {
            // This is stored as an int like its neighbours, so the documented default False reads
            // back as 0. FixNotchedEdgesMode works the same way.
            get
            {
                var value = *((int*) ((nint) _NativeInstance + 88));
                GC.KeepAlive(this);
                return value;
            }

            set
            {
                *((int*) ((nint) _NativeInstance + 88)) = value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Allows user to fix seams regardless to FixConnectedMode value Default value is 0.
        /// </summary>
        public int FixSeamMode
        {
            get
            {
                var value = *((int*) ((nint) _NativeInstance + 92));
                GC.KeepAlive(this);
                return value;
            }

            set
            {
                *((int*) ((nint) _NativeInstance + 92)) = value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Allows user to fix shifted vertex on seam edge regardless to FixEdgeCurvesMode value Default value is 0.
        /// </summary>
        public int FixShiftedMode
        {
            get
            {
                var value = *((int*) ((nint) _NativeInstance + 96));
                GC.KeepAlive(this);
                return value;
            }

            set
            {
                *((int*) ((nint) _NativeInstance + 96)) = value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Allows user to fix SameParameter flag for edges.
        /// </summary>
        public int FixSameParameterMode
        {
            get
            {
                var value = *((int*) ((nint) _NativeInstance + 100));
                GC.KeepAlive(this);
                return value;
            }

            set
            {
                *((int*) ((nint) _NativeInstance + 100)) = value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Allows user to fix VERTEX (for example, TOLERANCE/POSITION/POINT ON CURVE) regardeless to FixEdgeCurvesMode Default value is 0.
        /// </summary>
        public int FixVertexToleranceMode
        {
            get
            {
                var value = *((int*) ((nint) _NativeInstance + 104));
                GC.KeepAlive(this);
                return value;
            }

            set
            {
                *((int*) ((nint) _NativeInstance + 104)) = value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Allows user to fix topolgicaly notched edges on single face Default value is false.
        /// </summary>
        public int FixNotchedEdgesMode
        {
            get
            {
                var value = *((int*) ((nint) _NativeInstance + 108));
                GC.KeepAlive(this);
                return value;
            }

            set
            {
                *((int*) ((nint) _NativeInstance + 108)) = value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Allows user to fix self-intersection in the wire.
        /// </summary>
        public int FixSelfIntersectingEdgeMode
        {
            get
            {
                var value = *((int*) ((nint) _NativeInstance + 112));
                GC.KeepAlive(this);
                return value;
            }

            set
            {
                *((int*) ((nint) _NativeInstance + 112)) = value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Allows user to fix intersection in the wire.
        /// </summary>
        public int FixIntersectingEdgesMode
        {
            get
            {
                var value = *((int*) ((nint) _NativeInstance + 116));
                GC.KeepAlive(this);
                return value;
            }

            set
            {
                *((int*) ((nint) _NativeInstance + 116)) = value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Allows user to fix intersection edges which are not adjacent in wire.
        /// </summary>
        public int FixNonAdjacentIntersectingEdgesMode
        {
            get
            {
                var value = *((int*) ((nint) _NativeInstance + 120));
                GC.KeepAlive(this);
                return value;
            }

            set
            {
                *((int*) ((nint) _NativeInstance + 120)) = value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Allows user to fix tails of wire.
        /// </summary>
        public int FixTailMode
        {
            // FixTailMode at 124 ends the block. ModifyRemoveLoopMode follows at 128, so offsets
            // 72 to 164 form one contiguous run of ints.
            get
            {
                var value = *((int*) ((nint) _NativeInstance + 124));
                GC.KeepAlive(this);
                return value;
            }

            set
            {
                *((int*) ((nint) _NativeInstance + 124)) = value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Resets all modes to zero.or to initial state.
        /// </summary>
        public void ClearModes()
        {
            // The properties read native memory directly, so values read after this call already
            // show the reset. There is nothing cached to refresh.
            Module1.WireClearModes((global::ShapeFix_Wire*) _NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Resets all status flags.
        /// </summary>
        public void ClearStatuses()
        {
            // This clears flags such as the one StatusRemovedSegment reads at offset 212. Call it
            // between runs so that status from an earlier fix is not mistaken for a new result.
            Module1.WireClearStatuses((global::ShapeFix_Wire*) _NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Initialises by a wire and face and other data.<br></br>Calls basic Load(TopoDS_Wire) and SetFace, then sets working values to defaults: <br></br>Precision = prec <br></br>MaxTailAngle = 0: no fix tails.
        /// </summary>
        public void Init(TopoDS_Wire wire, TopoDS_Face face, double prec)
        {
            // wire and face are dereferenced first, so a null argument throws before the native
            // call. This also resets MaxTailAngle to 0, which turns tail fixing off.
            Module1.WireInit((global::ShapeFix_Wire*) _NativeInstance, wire.NativeInstance, face.NativeInstance, prec);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Initializes by a wire. Subsequent methods work on this wire and its edges. If face was not set before, first from its existing pcurves will be set as current face. If there is no pcurves, face should be set by SetFace.
        /// </summary>
        public void Load(TopoDS_Wire wire)
        {
            // If no face was set and the wire has no pcurves, call SetFace before running any fix.
            Module1.WireLoad((global::ShapeFix_Wire*) _NativeInstance, wire.NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Initializes by a face, which is used for the fixing.
        /// </summary>
        public void SetFace(TopoDS_Face face)
        {
            // The face pointer is fetched before the native call, so a null face throws before any
            // native state changes.
            var nativeFace = face.NativeInstance;
            Module1.SetWireAnalyzerFace(*(int*) ((nint) _NativeInstance + 60), nativeFace);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Initializes a limiting angle for tails fixing Default value is 0.
        /// </summary>
        public void SetMaxTailAngle(double theMaxTailAngle)
        {
            // Call this after Init, because Init resets the angle to 0, and 0 means tails are not
            // fixed.
            Module1.WireSetMaxTailAngle((global::ShapeFix_Wire*) _NativeInstance, theMaxTailAngle);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Initializes a limiting width for tails fixing Default value is 0.
        /// </summary>
        public void SetMaxTailWidth(double theMaxTailWidth)
        {
            // Like the angle, this defaults to 0, so set it together with SetMaxTailAngle when
            // enabling tail fixing.
            Module1.WireSetMaxTailWidth((global::ShapeFix_Wire*) _NativeInstance, theMaxTailWidth);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Tells if the wire is loaded.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsLoaded()
        {
            var ret = Module1.IsWireLoaded(*(int*) ((nint) _NativeInstance + 60));
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Tells if the wire is loaded and face is set.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsReady()
        {
            var ret = Module1.IsWireClosedAndValid((global::ShapeAnalysis_Wire*) *(int*) ((nint) _NativeInstance + 60));
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Returns the number of edges in the wire (if loaded, else 0).
        /// </summary>
        public int NbEdges()
        {
            var ret = Module1.WireNbEdges((global::ShapeFix_Wire*) _NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Performs corresponding fixes of the wire depending on modes by calling corresponding methods (FixReorder, FixSmall, FixConnected, FixEdgeCurves, FixDegenerated, FixSelfIntersection, FixLacking, FixGaps3d, FixGaps2d, FixShifted, FixNotchedEdges, FixTails).
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool Perform()
        {
            // Set the modes and precision before calling. Each step is driven by its mode flag.
            // The individual Fix* methods can also be called on their own, and each sets the
            // wire's status flags.
            var ret = Module1.WirePerform((global::ShapeFix_Wire*) _NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Reorders a wire using the given ShapeAnalysis_WireOrder.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool FixReorder(ShapeAnalysis_WireOrder wi)
        {
            var ret = Module1.WireFixReorder((global::ShapeFix_Wire*) _NativeInstance, wi.NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Reorders a wire using ShapeAnalysis_WireOrder (emulating a contour with given edges).
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool FixReorder()
        {
            // This passes false for theModeBoth, so it behaves exactly like FixReorder(false).
            var ret = Module1.WireFixReorder((global::ShapeFix_Wire*) _NativeInstance, false);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Reorders a wire using ShapeAnalysis_WireOrder (emulating a contour with given edges and using it with flag theModeBoth if required).
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool FixReorder([MarshalAs(UnmanagedType.U1)] bool theModeBoth)
        {
            var ret = Module1.WireFixReorder((global::ShapeFix_Wire*) _NativeInstance, theModeBoth);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Analyzes a still more edge (the given one and all netx) for small edges and fix them small if any (-1 means all edges).
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool FixSmall(int num, [MarshalAs(UnmanagedType.U1)] bool lockvtx, double precsmall)
        {
            // When num is -1 the given edge and all following ones are covered, which means the
            // whole wire. Note that this overload returns bool, while the whole-wire overloads
            // return int.
            var ret = Module1.WireFixSmall((global::ShapeFix_Wire*) _NativeInstance, num, lockvtx, precsmall);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Analyzes all edges for small edges and fixes them.
        /// </summary>
        public int FixSmall([MarshalAs(UnmanagedType.U1)] bool lockvtx)
        {
            // This passes 0.0 as precsmall, so FixSmall(lockvtx) is identical to FixSmall(lockvtx,
            // 0.0).
            var ret = Module1.WireFixSmall((global::ShapeFix_Wire*) _NativeInstance, lockvtx, 0.00000000);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Analyzes all edges for small edges and fixes them.
        /// </summary>
        public int FixSmall([MarshalAs(UnmanagedType.U1)] bool lockvtx, double precsmall)
        {
            var ret = Module1.WireFixSmall((global::ShapeFix_Wire*) _NativeInstance, lockvtx, precsmall);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Analyzes a still more edge (the given one and all netx) by calling ShapeAnalysis_Wire::CheckConnected(num, prec) and fixes them (-1 means all edges).
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool FixConnected(int num, double prec)
        {
            // Passing -1 for num covers all edges. prec is forwarded unchanged.
            var ret = Module1.WireFixConnected((global::ShapeFix_Wire*) _NativeInstance, num, prec);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Fixes connection of all edges of the wire.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool FixConnected()
        {
            // This passes -1.0 as prec, so it is identical to FixConnected(-1.0).
            var ret = Module1.WireFixConnected((global::ShapeFix_Wire*) _NativeInstance, -1.00000000);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Fixes connection of all edges of the wire with the given precision.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool FixConnected(double prec)
        {
            // A single int argument binds here and is converted to double, so FixConnected(3) sets
            // a precision of 3.0 rather than selecting edge 3. Use the two-argument form to choose
            // an edge.
            var ret = Module1.WireFixConnected((global::ShapeFix_Wire*) _NativeInstance, prec);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Fixes the edges of the wire Calls ShapeFix_Edges::FixCurves for each edge Returns True if some fix has been done, False else.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool FixEdgeCurves()
        {
            var ret = Module1.WireFixEdgeCurves((global::ShapeFix_Wire*) _NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Analyzes a still more edge (the given one and all following) for degenerated segments and fixes them if any. Calls ShapeFix_Edge::FixDegenerated method.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool FixDegenerated(int num)
        {
            // num selects the starting edge. That edge and all following ones are analysed.
            var ret = Module1.WireFixDegenerated((global::ShapeFix_Wire*) _NativeInstance, num);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Analyzes the wire for degenerated segments and fixes them if any.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool FixDegenerated()
        {
            var ret = Module1.WireFixDegenerated((global::ShapeFix_Wire*) _NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Analyzes a wire for self-intersecting edges and fixes them If self-intersections are found, the edge is represented as a sequence of sub-edges, whose curves do not intersect with each other, then this sequence is inserted into the wire.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool FixSelfIntersection()
        {
            var ret = Module1.WireFixSelfIntersection((global::ShapeFix_Wire*) _NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Checks a wire for presence of lacking edges and fixes them (i.e. adds edges to cover a gap).
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool FixLacking(int num)
        {
            // force is passed as false, so this equals FixLacking(num, false).
            var ret = Module1.WireFixLacking((global::ShapeFix_Wire*) _NativeInstance, num, false);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Checks a wire for presence of lacking edges and fixes them (i.e. adds edges to cover a gap).
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool FixLacking(int num, [MarshalAs(UnmanagedType.U1)] bool force)
        {
            var ret = Module1.WireFixLacking((global::ShapeFix_Wire*) _NativeInstance, num, force);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Checks a wire for presence of lacking edges and fixes them (i.e. adds edges to cover a gap).
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool FixLacking()
        {
            // force is passed as false, so this equals FixLacking(false).
            var ret = Module1.WireFixLacking((global::ShapeFix_Wire*) _NativeInstance, false);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Checks a wire for presence of lacking edges and fixes them (i.e. adds edges to cover a gap).
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool FixLacking([MarshalAs(UnmanagedType.U1)] bool force)
        {
            var ret = Module1.WireFixLacking((global::ShapeFix_Wire*) _NativeInstance, force);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Checks the closeness of wire and fixes the gap between the last and the first vertex.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool FixClosed()
        {
            // This passes -1.0 as prec, so it is identical to FixClosed(-1.0).
            var ret = Module1.WireFixClosed((global::ShapeFix_Wire*) _NativeInstance, -1.00000000);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Checks the closeness of wire according to prec and fixes the gap between the last and the first vertex.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool FixClosed(double prec)
        {
            var ret = Module1.WireFixClosed((global::ShapeFix_Wire*) _NativeInstance, prec);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Checks a wire for presence of 3d gaps between the edges and fixes them Uses non-virtual method FixGap3d for fixing of gap between two edges. Returns True if at least one gap has been fixed, otherwise returns False.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool FixGaps3d()
        {
            var ret = Module1.WireFixGaps3d((global::ShapeFix_Wire*) _NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Checks a wire for presence of 2d gaps between the edges and fixes them Uses non-virtual method FixGap2d for fixing of gap between two edges.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool FixGaps2d()
        {
            var ret = Module1.WireFixGaps2d((global::ShapeFix_Wire*) _NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Analyzes a still more edge (the given one and all following) for presence of seams and fixes them using ShapeFix_Edge::FixSeam (-1 means all edges).
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool FixSeam(int num)
        {
            // Passing -1 for num covers all edges. Otherwise the given edge and all following ones
            // are checked.
            var ret = Module1.WireFixSeam((global::ShapeFix_Wire*) _NativeInstance, num);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Checks wire for presence of shifted pcurve which is result of cutting of periodic surface.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool FixShifted()
        {
            var ret = Module1.WireFixShifted((global::ShapeFix_Wire*) _NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Checks wire for topologocal notched edges and fixes them if any.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool FixNotchedEdges()
        {
            var ret = Module1.WireFixNotchedEdges((global::ShapeFix_Wire*) _NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Check 3d gaps between two specific edges (the given one and the next in the wire) and fixes gap.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool FixGap3d(int num)
        {
            // convert is passed as false, so this equals FixGap3d(num, false).
            var ret = Module1.WireFixGap3d((global::ShapeFix_Wire*) _NativeInstance, num, false);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Check 3d gaps between two specific edges (the given one and the next in the wire) and fixes gap.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool FixGap3d(int num, [MarshalAs(UnmanagedType.U1)] bool convert)
        {
            var ret = Module1.WireFixGap3d((global::ShapeFix_Wire*) _NativeInstance, num, convert);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Checks 2d gaps between two specific edges (the given one and the next in the wire) and fixes gap.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool FixGap2d(int num)
        {
            // convert is passed as false, so this equals FixGap2d(num, false).
            var ret = Module1.WireFixGap2d((global::ShapeFix_Wire*) _NativeInstance, num, false);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Checks 2d gaps between two specific edges (the given one and the next in the wire) and fixes gap.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool FixGap2d(int num, [MarshalAs(UnmanagedType.U1)] bool convert)
        {
            var ret = Module1.WireFixGap2d((global::ShapeFix_Wire*) _NativeInstance, num, convert);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Checks a wire for presence of tails and fixes them.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool FixTails()
        {
            var ret = Module1.WireFixTails((global::ShapeFix_Wire*) _NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Returns the status of the tool for the fix where segments were removed.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool StatusRemovedSegment()
        {
            // This status is read straight from byte 212 rather than through a native call, and
            // any nonzero byte counts as true. It stays set until ClearStatuses or a later fix
            // changes it.
            var ret = *((byte*) ((nint) _NativeInstance + 212)) != 0;
            GC.KeepAlive(this);
            return ret;
        }

        /// <returns>
        /// A <see cref="ShapeFix_Wire"/> instance cast from <see cref="ShapeFix_Root"/>.
        /// </returns>
        /// <remarks>
        /// <para>This is a shortcut helper to construct this class, so you won't have to do this yourself.</para>
        /// </remarks>
        internal static new ShapeFix_Wire CreateDowncasted(global::ShapeFix_Wire* instance) => new ShapeFix_Wire(instance);
    }
}
