/*
 * Feeds split requests to a native BRepFeat_SplitShape. Init passes the object pointer and the
 * shape to Module1.rlb. Each Add overload instead passes an int read from inside the native
 * object, together with a pair of shapes or a shape sequence, to akyi or akyk. GC.KeepAlive(this)
 * follows every call.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed unsafe class BRepFeat_SplitShape: BRepBuilderAPI_MakeShape
{
    public global::BRepFeat_SplitShape* NativeInstance => (global::BRepFeat_SplitShape*) _NativeInstance;
    
    public void Add(TopoDS_Edge E, TopoDS_Edge EOn)
    {
        // Reads a 32-bit int at byte offset 140 inside the native object and passes that value,
        // not the object pointer; the offset depends on the native layout.
        Module1.akyi(*(int*) ((nint) _NativeInstance + 140), E.NativeInstance, EOn.NativeInstance);
        GC.KeepAlive(this);
    }
    
    public void Add(TopoDS_Compound Comp, TopoDS_Face F)
    {
        Module1.akyi(*(int*) ((nint) _NativeInstance + 140), Comp.NativeInstance, F.NativeInstance);
        GC.KeepAlive(this);
    }
    
    public void Add(TopoDS_Edge E, TopoDS_Face F)
    {
        Module1.akyi(*(int*) ((nint) _NativeInstance + 140), E.NativeInstance, F.NativeInstance);
        GC.KeepAlive(this);
    }
    
    public void Add(TopoDS_Wire W, TopoDS_Face F)
    {
        Module1.akyi(*(int*) ((nint) _NativeInstance + 140), W.NativeInstance, F.NativeInstance);
        GC.KeepAlive(this);
    }
    
    [return: MarshalAs (UnmanagedType.U1)]
    public bool Add(TopTools_SequenceOfShape theEdges)
    {
        bool __ret = Module1.akyk(*(int*) ((nint) _NativeInstance + 140), theEdges.NativeInstance);
        GC.KeepAlive(this);
        return __ret;
    }
    
    public void Init(TopoDS_Shape S)
    {
         Module1.rlb(NativeInstance, S.NativeInstance);
        GC.KeepAlive(this);
    }
}
