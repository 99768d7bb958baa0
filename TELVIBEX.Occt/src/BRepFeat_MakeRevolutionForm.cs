/*
 * Forwards Add and Perform on a native BRepFeat_MakeRevolutionForm to Module1 entries akyo and
 * akyn, keeping this wrapper reachable through each call.
 */
using System;

namespace TELVIBEX.Occt;

public sealed unsafe class BRepFeat_MakeRevolutionForm: BRepFeat_RibSlot
{
    public global::BRepFeat_MakeRevolutionForm* NativeInstance => (global::BRepFeat_MakeRevolutionForm*) _NativeInstance;
    
    public void Add(TopoDS_Edge E, TopoDS_Face OnFace)
    {
         Module1.akyo(NativeInstance, E.NativeInstance, OnFace.NativeInstance);
        GC.KeepAlive(this);
    }
    
    public void Perform()
    {
         Module1.akyn(NativeInstance);
        GC.KeepAlive(this);
    }
}
