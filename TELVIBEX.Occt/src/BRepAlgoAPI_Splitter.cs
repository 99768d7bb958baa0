/*
 * Sets the tool shapes of a native splitter through the list field at offset 128, the same slot
 * BRepAlgoAPI_BooleanOperation.SetTools uses, because both classes extend BRepAlgoAPI_BuilderAlgo.
 */
using System;

namespace TELVIBEX.Occt
{
    public sealed class BRepAlgoAPI_Splitter : TELVIBEX.Occt.BRepAlgoAPI_BuilderAlgo
    {
        public new unsafe global::BRepAlgoAPI_Splitter* NativeInstance => (global::BRepAlgoAPI_Splitter*)_NativeInstance;

        public unsafe void SetTools(TELVIBEX.Occt.TopTools_ListOfShape theLS)
        {
            global::NativeShapeList2* __local_theLS = theLS.NativeInstance;
            global::Module1.lsc((global::NativeShapeList2*)((byte*)_NativeInstance + 128), __local_theLS);
            GC.KeepAlive(this);
        }
    }
}
