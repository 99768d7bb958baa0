/*
 * Forwards Add and Perform on a native BRepFeat_MakeLinearForm to Module1, calling
 * GC.KeepAlive(this) after each so the wrapper outlives the native call.
 */
using System;

namespace TELVIBEX.Occt;

public sealed unsafe class BRepFeat_MakeLinearForm: BRepFeat_RibSlot
{
    public global::BRepFeat_MakeLinearForm* NativeInstance => (global::BRepFeat_MakeLinearForm*) _NativeInstance;
    
    public void Add(TopoDS_Edge E, TopoDS_Face OnFace)
    {
         Module1.akzh(NativeInstance, E.NativeInstance, OnFace.NativeInstance);
        GC.KeepAlive(this);
    }
    
    public void Perform()
    {
         Module1.akzg(NativeInstance);
        GC.KeepAlive(this);
    }
}
