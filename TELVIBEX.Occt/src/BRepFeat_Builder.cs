using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Resources;


namespace TELVIBEX.Occt
{
    public partial class BRepFeat_Builder : TELVIBEX.Occt.BOPAlgo_BOP
    {
        /// <summary>
        /// Return native instance.
        /// This function is mostly used internally by the toolkit and can be ignored by the user.
        /// </summary>
        public unsafe global::BRepFeat_Builder* NativeInstance
        {
            get
            {
                // Reinterprets the base pointer; valid only while the wrapped object really is a
                // BRepFeat_Builder.
                return (global::BRepFeat_Builder*)_NativeInstance;
            }
        }
        #region Methods
        /// <summary>
        /// Init with two shapes
        /// </summary>
        public unsafe void Init(TELVIBEX.Occt.TopoDS_Shape theShape, TELVIBEX.Occt.TopoDS_Shape theTool)
        {
            // The two Init overloads reach the same native entry point, one with a tool shape and
            // one without.
            NativeInit1((global::BRepFeat_Builder*)this.NativeInstance, theShape.NativeInstance, theTool.NativeInstance);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Init with one shape
        /// </summary>
        public unsafe void Init(TELVIBEX.Occt.TopoDS_Shape theShape)
        {
            NativeInit1((global::BRepFeat_Builder*)this.NativeInstance, theShape.NativeInstance);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Set the operation
        /// </summary>
        public unsafe void SetOperation(System.Int32 theFuse, [MarshalAs(UnmanagedType.U1)] bool theFlag)
        {
            // theFuse is passed through as a plain int; only native code interprets its values.
            NativeSetOperation((global::BRepFeat_Builder*)this.NativeInstance, theFuse, theFlag);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Set the operation
        /// </summary>
        public unsafe void SetOperation(System.Int32 theFuse)
        {
            // Without theFlag, the native default applies.
            NativeSetOperation((global::BRepFeat_Builder*)this.NativeInstance, theFuse);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Set the parts of the tool
        /// </summary>
        public unsafe void PartsOfTool(TELVIBEX.Occt.TopTools_ListOfShape theLT)
        {
            // theLT is handed over by native pointer, so the native builder reads the caller's
            // list directly.
            NativePartsOfTool((global::BRepFeat_Builder*)this.NativeInstance, theLT.NativeInstance);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Keeps the given parts of the tool in the result
        /// </summary>
        public unsafe void KeepParts(TELVIBEX.Occt.TopTools_ListOfShape theIm)
        {
            // Takes a list of parts; KeepPart below takes a single shape.
            NativeKeepParts((global::BRepFeat_Builder*)this.NativeInstance, theIm.NativeInstance);
            System.GC.KeepAlive(this);
        }

        public unsafe void KeepPart(TELVIBEX.Occt.TopoDS_Shape theS)
        {
            NativeKeepPart((global::BRepFeat_Builder*)this.NativeInstance, theS.NativeInstance);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Build the resulting shape
        /// </summary>
        public unsafe void PerformResult(Occt.Message_ProgressRange theRange)
        {
            // A null theRange throws here, before the native call.
            NativePerformResult((global::BRepFeat_Builder*)this.NativeInstance, theRange.NativeInstance);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Update the images of shapes in result
        /// </summary>
        public unsafe void RebuildFaces()
        {
            NativeRebuildFaces((global::BRepFeat_Builder*)this.NativeInstance);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Update newedges and/or fully histories of newedges
        /// </summary>
        public unsafe void RebuildEdge(TELVIBEX.Occt.TopoDS_Shape theE, TELVIBEX.Occt.TopoDS_Face theF, TELVIBEX.Occt.TopTools_MapOfShape theME, TELVIBEX.Occt.TopTools_ListOfShape aLEIm)
        {
            // theME and aLEIm are the caller's native containers, passed by pointer; any change
            // the call makes is visible to the caller.
            NativeRebuildEdge((global::BRepFeat_Builder*)this.NativeInstance, theE.NativeInstance, theF.NativeInstance, theME.NativeInstance, aLEIm.NativeInstance);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Chek that a result of boolean operation cotains all pretendents
        /// (for example, some pretendents can be inside of original shape and they can be lost)
        /// </summary>
        public unsafe void CheckSolidImages()
        {
            // Per its summary, this checks that shapes which might be lost inside the original
            // shape are still in the result.
            NativeCheckSolidImages((global::BRepFeat_Builder*)this.NativeInstance);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Put to map <theM> all shapes which are removed.
        /// </summary>
        public unsafe void FillRemoved(TELVIBEX.Occt.TopoDS_Shape theS, TELVIBEX.Occt.TopTools_MapOfShape theM)
        {
            // Writes into the caller's map theM.
            NativeFillRemoved((global::BRepFeat_Builder*)this.NativeInstance, theS.NativeInstance, theM.NativeInstance);
            System.GC.KeepAlive(this);
        }

        public unsafe void FillRemoved()
        {
            // The no-argument form works only on the builder's own state.
            NativeFillRemoved((global::BRepFeat_Builder*)this.NativeInstance);
            System.GC.KeepAlive(this);
        }
        #endregion
    }
}
