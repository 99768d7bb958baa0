/*
 * Sets up and runs a native validity check on one shape or on a pair of shapes. The SetData
 * overloads forward to one of two Module1.qkh forms and fill omitted arguments with defaults.
 * Perform runs akoo with a progress range, and IsValid reads a stored status int from the native
 * object. IsValid does not call Perform itself; it reports whatever value is held at offset 80
 * when it is called.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed class BRepAlgoAPI_Check : TELVIBEX.Occt.BOPAlgo_Options
    {
        public new unsafe global::BRepAlgoAPI_Check* NativeInstance => (global::BRepAlgoAPI_Check*)_NativeInstance;

        /// <summary>
        /// When no operation is given, the two-shape form passes BOPAlgo_UNKNOWN and sets both test
        /// flags to true.
        /// </summary>
        public unsafe void SetData(TELVIBEX.Occt.TopoDS_Shape theS1, TELVIBEX.Occt.TopoDS_Shape theS2)
        {
            global::TopoDS_Shape* __local_theS1 = theS1.NativeInstance;
            global::TopoDS_Shape* __local_theS2 = theS2.NativeInstance;
            global::Module1.qkh((global::BRepAlgoAPI_Check*)_NativeInstance, __local_theS1, __local_theS2, global::BOPAlgo_Operation.BOPAlgo_UNKNOWN, true, true);
            GC.KeepAlive(this);
        }

        public unsafe void SetData(TELVIBEX.Occt.TopoDS_Shape theS1, TELVIBEX.Occt.TopoDS_Shape theS2, TELVIBEX.Occt.BOPAlgo_Operation theOp)
        {
            global::TopoDS_Shape* __local_theS1 = theS1.NativeInstance;
            global::TopoDS_Shape* __local_theS2 = theS2.NativeInstance;
            global::Module1.qkh((global::BRepAlgoAPI_Check*)_NativeInstance, __local_theS1, __local_theS2, (global::BOPAlgo_Operation)theOp, true, true);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Only the last test flag is defaulted here, so SetData(a, b, op, false) passes false,
        /// true to qkh.
        /// </summary>
        public unsafe void SetData(TELVIBEX.Occt.TopoDS_Shape theS1, TELVIBEX.Occt.TopoDS_Shape theS2, TELVIBEX.Occt.BOPAlgo_Operation theOp, [MarshalAs(UnmanagedType.U1)] bool bTestSE)
        {
            global::TopoDS_Shape* __local_theS1 = theS1.NativeInstance;
            global::TopoDS_Shape* __local_theS2 = theS2.NativeInstance;
            global::Module1.qkh((global::BRepAlgoAPI_Check*)_NativeInstance, __local_theS1, __local_theS2, (global::BOPAlgo_Operation)theOp, bTestSE, true);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// All options are forwarded unchanged, and the operation enum is cast by value to the
        /// native BOPAlgo_Operation type.
        /// </summary>
        public unsafe void SetData(TELVIBEX.Occt.TopoDS_Shape theS1, TELVIBEX.Occt.TopoDS_Shape theS2, TELVIBEX.Occt.BOPAlgo_Operation theOp, [MarshalAs(UnmanagedType.U1)] bool bTestSE, [MarshalAs(UnmanagedType.U1)] bool bTestSI)
        {
            global::TopoDS_Shape* __local_theS1 = theS1.NativeInstance;
            global::TopoDS_Shape* __local_theS2 = theS2.NativeInstance;
            global::Module1.qkh((global::BRepAlgoAPI_Check*)_NativeInstance, __local_theS1, __local_theS2, (global::BOPAlgo_Operation)theOp, bTestSE, bTestSI);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The single-shape forms use the qkh overload that takes no second shape and no operation,
        /// and any omitted test flags default to true.
        /// </summary>
        public unsafe void SetData(TELVIBEX.Occt.TopoDS_Shape theS)
        {
            global::TopoDS_Shape* __local_theS = theS.NativeInstance;
            global::Module1.qkh((global::BRepAlgoAPI_Check*)_NativeInstance, __local_theS, true, true);
            GC.KeepAlive(this);
        }

        public unsafe void SetData(TELVIBEX.Occt.TopoDS_Shape theS, [MarshalAs(UnmanagedType.U1)] bool bTestSE)
        {
            global::TopoDS_Shape* __local_theS = theS.NativeInstance;
            global::Module1.qkh((global::BRepAlgoAPI_Check*)_NativeInstance, __local_theS, bTestSE, true);
            GC.KeepAlive(this);
        }

        public unsafe void SetData(TELVIBEX.Occt.TopoDS_Shape theS, [MarshalAs(UnmanagedType.U1)] bool bTestSE, [MarshalAs(UnmanagedType.U1)] bool bTestSI)
        {
            global::TopoDS_Shape* __local_theS = theS.NativeInstance;
            global::Module1.qkh((global::BRepAlgoAPI_Check*)_NativeInstance, __local_theS, bTestSE, bTestSI);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Hands the progress range's native pointer and this check's native object to
        /// Module1.akoo.
        /// </summary>
        public unsafe void Perform(TELVIBEX.Occt.Message_ProgressRange theRange)
        {
            global::Message_ProgressRange* __local_theRange = theRange.NativeInstance;
            global::Module1.akoo((global::BRepAlgoAPI_Check*)_NativeInstance, __local_theRange);
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsValid()
        {
            // An int of 0 at offset 80 means valid, and any other value, negative ones included,
            // gives false.
            bool __ret = *(int*)((byte*)_NativeInstance + 80) == 0;
            GC.KeepAlive(this);
            return __ret;
        }
    }
}
