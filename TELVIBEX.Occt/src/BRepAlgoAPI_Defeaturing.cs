/*
 * Collects the input shape, the faces to remove and a history flag for a native defeaturing
 * algorithm. The shape and the face list live in fields of the native object at offsets 80 and 92.
 * The history flag is the byte at offset 112, which SetToFillHistory and HasHistory share.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed class BRepAlgoAPI_Defeaturing : TELVIBEX.Occt.BRepAlgoAPI_Algo
    {
        public new unsafe global::BRepAlgoAPI_Defeaturing* NativeInstance => (global::BRepAlgoAPI_Defeaturing*)_NativeInstance;

        public unsafe void SetShape(TELVIBEX.Occt.TopoDS_Shape theShape)
        {
            global::TopoDS_Shape* __local_theShape = theShape.NativeInstance;
            global::Module1.auhu((global::TopoDS_Shape*)((byte*)_NativeInstance + 80), __local_theShape);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Adds one face by passing the list field at offset 92 to Module1.ljp. AddFacesToRemove
        /// instead hands the whole native object to qiz.
        /// </summary>
        public unsafe void AddFaceToRemove(TELVIBEX.Occt.TopoDS_Shape theFace)
        {
            global::TopoDS_Shape* __local_theFace = theFace.NativeInstance;
            global::Module1.ljp((global::NativeShapeList2*)((byte*)_NativeInstance + 92), __local_theFace);
            GC.KeepAlive(this);
        }

        public unsafe void AddFacesToRemove(TELVIBEX.Occt.TopTools_ListOfShape theFaces)
        {
            global::NativeShapeList2* __local_theFaces = theFaces.NativeInstance;
            global::Module1.qiz((global::BRepAlgoAPI_Defeaturing*)_NativeInstance, __local_theFaces);
            GC.KeepAlive(this);
        }

        public unsafe void SetToFillHistory([MarshalAs(UnmanagedType.U1)] bool theFlag)
        {
            *((byte*)_NativeInstance + 112) = (byte)(theFlag ? 1 : 0);
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool HasHistory()
        {
            bool __ret = *((byte*)_NativeInstance + 112) != 0;
            GC.KeepAlive(this);
            return __ret;
        }
    }
}
