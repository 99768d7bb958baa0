/*
 * Forwards a native BRepFeat_MakePipe to Module1: Init passes Sbase, Pbase, Skface, the Spine
 * wire, Fuse and Modify, and Add pairs an edge with a face. The three Perform overloads all go to
 * akzc and differ by passing two shapes, one or none. Each call keeps this wrapper reachable until
 * it returns.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed unsafe class BRepFeat_MakePipe: BRepFeat_Form
{
    public global::BRepFeat_MakePipe* NativeInstance => (global::BRepFeat_MakePipe*) _NativeInstance;
    
    public void Init(TopoDS_Shape Sbase, TopoDS_Shape Pbase, TopoDS_Face Skface, TopoDS_Wire Spine, int Fuse, [MarshalAs (UnmanagedType.U1)] bool Modify)
    {
         Module1.akze(NativeInstance, Sbase.NativeInstance, Pbase.NativeInstance, Skface.NativeInstance, Spine.NativeInstance, Fuse, Modify);
        GC.KeepAlive(this);
    }
    
    public void Add(TopoDS_Edge E, TopoDS_Face OnFace)
    {
         Module1.akzd(NativeInstance, E.NativeInstance, OnFace.NativeInstance);
        GC.KeepAlive(this);
    }
    
    public void Perform(TopoDS_Shape From, TopoDS_Shape Until)
    {
         Module1.akzc(NativeInstance, From.NativeInstance, Until.NativeInstance);
        GC.KeepAlive(this);
    }
    
    public void Perform(TopoDS_Shape Until)
    {
         Module1.akzc(NativeInstance, Until.NativeInstance);
        GC.KeepAlive(this);
    }
    
    public void Perform()
    {
         Module1.akzc(NativeInstance);
        GC.KeepAlive(this);
    }
}
