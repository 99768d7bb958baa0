using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed partial class ShapeFix_Face : ShapeFix_Root
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal unsafe ShapeFix_Face(global::ShapeFix_Face* nativeInstance) : base((global::ShapeFix_Root*)nativeInstance)
        {
        }


        /// <summary>
        /// Reinterprets the pointer stored by ShapeFix_Root as this native type. No null check is
        /// made, so every member below dereferences whatever that field currently holds.
        /// </summary>
        internal unsafe global::ShapeFix_Face* NativeInstance
        {
            get { return (global::ShapeFix_Face*)_NativeInstance; }
        }

        /// <summary>
        /// Mode for an application of FixWire within Perform for each face.
        /// </summary>
        public unsafe int FixWireMode
        {
            // Mode properties read and write the native field in place, with no caching on the
            // managed side. The value is copied into ret before GC.KeepAlive, so the wrapper
            // cannot be collected while the field is still being read.
            get { var ret = ((global::ShapeFix_Face*)_NativeInstance)->FixWireMode; GC.KeepAlive(this); return ret;}
            // Setting a mode runs no fix by itself; it only changes what the next Perform does.
            set { ((global::ShapeFix_Face*)_NativeInstance)->FixWireMode = value; GC.KeepAlive(this);}
        }

        /// <summary>
        /// Mode for an application of FixOrientation.
        /// </summary>
        public unsafe int FixOrientationMode
        {
            get { var ret = ((global::ShapeFix_Face*)_NativeInstance)->FixOrientationMode; GC.KeepAlive(this); return ret;}
            set { ((global::ShapeFix_Face*)_NativeInstance)->FixOrientationMode = value; GC.KeepAlive(this);}
        }

        /// <summary>
        /// Mode for an application of FixAddNaturalBound within Perform for each face.
        /// </summary>
        public unsafe int FixAddNaturalBoundMode
        {
            get { var ret = ((global::ShapeFix_Face*)_NativeInstance)->FixAddNaturalBoundMode; GC.KeepAlive(this); return ret;}
            set { ((global::ShapeFix_Face*)_NativeInstance)->FixAddNaturalBoundMode = value; GC.KeepAlive(this);}
        }

        /// <summary>
        /// Mode for an application of FixMissingSeam within Perform for each face.
        /// </summary>
        public unsafe int FixMissingSeamMode
        {
            get { var ret = ((global::ShapeFix_Face*)_NativeInstance)->FixMissingSeamMode; GC.KeepAlive(this); return ret;}
            set { ((global::ShapeFix_Face*)_NativeInstance)->FixMissingSeamMode = value; GC.KeepAlive(this);}
        }

        /// <summary>
        /// Mode for an application of FixSmallAreaWire by  within Perform for each face.
        /// </summary>
        public unsafe int FixSmallAreaWireMode
        {
            get { var ret = ((global::ShapeFix_Face*)_NativeInstance)->FixSmallAreaWireMode; GC.KeepAlive(this); return ret;}
            set { ((global::ShapeFix_Face*)_NativeInstance)->FixSmallAreaWireMode = value; GC.KeepAlive(this);}
        }

        /// <summary>
        /// Mode for removal of faces which have small area wires. 0 -- remove wires without face removal 1 -- remove faces without warning (if 0 wires or 1 wires and no face but this wire) 2 -- fix small area wire which is the only wire in face.
        /// </summary>
        public unsafe int RemoveSmallAreaFaceMode
        {
            // Any int is stored as given; values other than the 0, 1 and 2 listed above are not
            // rejected here.
            get { var ret = ((global::ShapeFix_Face*)_NativeInstance)->RemoveSmallAreaFaceMode; GC.KeepAlive(this); return ret;}
            set { ((global::ShapeFix_Face*)_NativeInstance)->RemoveSmallAreaFaceMode = value; GC.KeepAlive(this);}
        }

        /// <summary>
        /// Mode for an application of FixIntersectingWires within Perform for each face.
        /// </summary>
        public unsafe int FixIntersectingWiresMode
        {
            get { var ret = ((global::ShapeFix_Face*)_NativeInstance)->FixIntersectingWiresMode; GC.KeepAlive(this); return ret;}
            set { ((global::ShapeFix_Face*)_NativeInstance)->FixIntersectingWiresMode = value; GC.KeepAlive(this);}
        }

        /// <summary>
        /// Mode for an application of FixLoopWires by FixWire within Perform for each face.
        /// </summary>
        public unsafe int FixLoopWiresMode
        {
            get { var ret = ((global::ShapeFix_Face*)_NativeInstance)->FixLoopWiresMode; GC.KeepAlive(this); return ret;}
            set { ((global::ShapeFix_Face*)_NativeInstance)->FixLoopWiresMode = value; GC.KeepAlive(this);}
        }

        /// <summary>
        /// Mode for an application of FixSplitFace within Perform for each face.
        /// </summary>
        public unsafe int FixSplitFaceMode
        {
            get { var ret = ((global::ShapeFix_Face*)_NativeInstance)->FixSplitFaceMode; GC.KeepAlive(this); return ret;}
            set { ((global::ShapeFix_Face*)_NativeInstance)->FixSplitFaceMode = value; GC.KeepAlive(this);}
        }

        /// <summary>
        /// Modes for autocorrection of tolerances. -2 derived tolerances can only be increased, will be checked before fixing -1 derived tolerances can only be increased 0 autocorrection is forbidden +1 derived tolerances can be either increased or decreased +2 derived tolerances can be either increased or decreased, will be checked before fixing
        /// </summary>
        public unsafe int AutoCorrectPrecisionMode
        {
            // No range check is made on this side: a value outside -2 to +2 reaches the native
            // field unchanged.
            get { var ret = ((global::ShapeFix_Face*)_NativeInstance)->AutoCorrectPrecisionMode; GC.KeepAlive(this); return ret;}
            set { ((global::ShapeFix_Face*)_NativeInstance)->AutoCorrectPrecisionMode = value; GC.KeepAlive(this);}
        }

        /// <summary>
        /// Mode for an application of FixPeriodicDegenerated.
        /// </summary>
        public unsafe int FixPeriodicDegeneratedMode
        {
            get { var ret = ((global::ShapeFix_Face*)_NativeInstance)->FixPeriodicDegeneratedMode; GC.KeepAlive(this); return ret;}
            set { ((global::ShapeFix_Face*)_NativeInstance)->FixPeriodicDegeneratedMode = value; GC.KeepAlive(this);}
        }

        /// <summary>
        /// Init by a Face.
        /// </summary>
        public unsafe void Init(TopoDS_Face face)
        {
            // Loads the face the tool will work on. Set the mode properties and call Perform or
            // the individual fixes only after this.
            Module1.aqgw((global::ShapeFix_Face*)_NativeInstance, face.NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Add a new wire to the face being modified without checking orientation of wires. Face keeps the wires-holes orientation.
        /// </summary>
        public unsafe void Add(TopoDS_Wire wire)
        {
            Module1.aqgv((global::ShapeFix_Face*)_NativeInstance, wire.NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Iterates on subshapes and performs fixes: Wires (FixWire is called for all wires) For now : Face is oriented : Internal wires orientation is forced then face orientation Other fixes to be added then.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool Perform()
        {
            // Runs the fixes whose mode properties enable them, so change modes before this call,
            // not after. The native flag is returned unchanged.
            var ret = Module1.aqgu((global::ShapeFix_Face*)_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Checks orientation of all wires and tries to fix it if it is incorrectly oriented.
        /// </summary>
        ///<param name="MapWires">output map between wire and it status</param>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool FixOrientation(TopTools_DataMapOfShapeListOfShape MapWires)
        {
            // Both FixOrientation overloads enter the same native routine. This one also fills
            // MapWires, which must be a live wrapper for the whole call.
            var ret = Module1.aqgt((global::ShapeFix_Face*)_NativeInstance, MapWires.NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Checks orientation of all wires and tries to fix it if it is incorrectly oriented. Returns true if FixOrientation changed wires orientaion.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool FixOrientation()
        {
            // Without MapWires, the per-wire status is not reported back to the caller.
            var ret = Module1.aqgt((global::ShapeFix_Face*)_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Fixes Problems with natural bounds. Add Natural bound in case if face without wire and natural bouds if wire is outer. Also Fox for Periodic surfaces in which propblems also possible. For now returns true when a bound is added. Warning: check Closed for closed surface
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool FixAddNaturalBound()
        {
            var ret = Module1.aqgs((global::ShapeFix_Face*)_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Fixes Problems with missing seam Add Seam edges in Face and seam pcurve if it is necessary For now returns true when a bound is added. Warning: check Closed for closed surface
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool FixMissingSeam()
        {
            var ret = Module1.aqgr((global::ShapeFix_Face*)_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Fixes wire of small area (fills its 2d and 3d curves by lines).
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool FixSmallAreaWire([MarshalAs(UnmanagedType.U1)] bool theIsRemoveSmallFace)
        {
            var ret = Module1.aqgq((global::ShapeFix_Face*)_NativeInstance, theIsRemoveSmallFace);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// The native bool is one byte wide. U1 keeps the marshalled return at that width, as on
        /// every bool result in this class.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool FixLoopWire(TopTools_SequenceOfShape aResWires)
        {
            // aResWires is filled by the native side with the resulting wires, so pass a sequence
            // the caller keeps reading after the call.
            var ret = Module1.aqgp((global::ShapeFix_Face*)_NativeInstance, aResWires.NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Checks wires on intersection. Returns True if intersection was found otherwise False.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool FixIntersectingWires()
        {
            var ret = Module1.aqgo((global::ShapeFix_Face*)_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool FixWiresTwoCoincEdges()
        {
            var ret = Module1.aqgn((global::ShapeFix_Face*)_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Checks and fixes topology based on intersection points of outer wire and inner wire to prevent presence of gap between split edges To allow some wires as result of Face splitting if ShareEdge coeff. is less than 2.
        /// </summary>
        ///<param name="MapWires">output map between wire and it status</param>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool FixSplitFace(TopTools_DataMapOfShapeListOfShape MapWires)
        {
            // MapWires is written by the native side, so its wrapper must stay undisposed until
            // this returns.
            var ret = Module1.aqgm((global::ShapeFix_Face*)_NativeInstance, MapWires.NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Checks wires on degenerated edges (start vertex not equal end vertex)
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool FixPeriodicDegenerated()
        {
            var ret = Module1.aqgl((global::ShapeFix_Face*)_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Wraps an existing native pointer. new hides the base factory, so the result is typed as
        /// ShapeFix_Face rather than ShapeFix_Root.
        /// </summary>
        internal static unsafe new ShapeFix_Face CreateDowncasted(global::ShapeFix_Face* instance)
        {
            return new ShapeFix_Face(instance);
        }
    }
}
