/*
 * Wraps a native Boolean operation and keeps its tool shapes and operation kind directly in the
 * native object's memory at fixed byte offsets.
 */
using System;

namespace TELVIBEX.Occt
{
    public class BRepAlgoAPI_BooleanOperation : TELVIBEX.Occt.BRepAlgoAPI_BuilderAlgo
    {
        public new unsafe global::BRepAlgoAPI_BooleanOperation* NativeInstance => (global::BRepAlgoAPI_BooleanOperation*)_NativeInstance;

        public unsafe void SetTools(TELVIBEX.Occt.TopTools_ListOfShape theLS)
        {
            global::NativeShapeList2* __local_theLS = theLS.NativeInstance;
            // The tool list is the field 128 bytes into the native object, and Module1.lsc
            // receives that field together with the caller's list.
            global::Module1.lsc((global::NativeShapeList2*)((byte*)_NativeInstance + 128), __local_theLS);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Stores the enum as an int at byte offset 148, which is the slot Operation reads back.
        /// </summary>
        public unsafe void SetOperation(TELVIBEX.Occt.BOPAlgo_Operation theBOP)
        {
            *(int*)((byte*)_NativeInstance + 148) = (int)theBOP;
            GC.KeepAlive(this);
        }

        public unsafe TELVIBEX.Occt.BOPAlgo_Operation Operation()
        {
            int __ret = *(int*)((byte*)_NativeInstance + 148);
            GC.KeepAlive(this);
            return (TELVIBEX.Occt.BOPAlgo_Operation)__ret;
        }
    }
}
