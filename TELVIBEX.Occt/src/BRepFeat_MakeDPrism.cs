/*
 * Forwards a native BRepFeat_MakeDPrism through Module1: Init hands over Sbase, Pbase, Skface,
 * Angle, Fuse and Modify, and Add, the Perform variants and BossEdges follow the same pattern of
 * casting the shared base pointer and passing it with argument pointers. Each method ends with
 * GC.KeepAlive(this) so the wrapper stays reachable until the native call returns.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed unsafe class BRepFeat_MakeDPrism: BRepFeat_Form
{
    /// <summary>
    /// Reinterprets the pointer stored by the base class; it is null after disposal, and the
    /// methods below pass it on unchecked.
    /// </summary>
    public global::BRepFeat_MakeDPrism* NativeInstance => (global::BRepFeat_MakeDPrism*) _NativeInstance;
    
    public void Init(TopoDS_Shape Sbase, TopoDS_Face Pbase, TopoDS_Face Skface, double Angle, int Fuse, [MarshalAs (UnmanagedType.U1)] bool Modify)
    {
         Module1.alaa(NativeInstance, Sbase.NativeInstance, Pbase.NativeInstance, Skface.NativeInstance, Angle, Fuse, Modify);
        GC.KeepAlive(this);
    }
    
    public void Add(TopoDS_Edge E, TopoDS_Face OnFace)
    {
         Module1.akzz(NativeInstance, E.NativeInstance, OnFace.NativeInstance);
        GC.KeepAlive(this);
    }
    
    public void Perform(TopoDS_Shape From, TopoDS_Shape Until)
    {
         Module1.akzy(NativeInstance, From.NativeInstance, Until.NativeInstance);
        GC.KeepAlive(this);
    }
    
    /// <summary>
    /// Shares akzy with the other Perform overloads; the argument list, either two shapes, one
    /// shape or a Height, picks the variant.
    /// </summary>
    public void Perform(TopoDS_Shape Until)
    {
        Module1.akzy(NativeInstance, Until.NativeInstance);
        GC.KeepAlive(this);
    }
    
    public void Perform(double Height)
    {
         Module1.akzy(NativeInstance, Height);
        GC.KeepAlive(this);
    }
    
    public void PerformUntilEnd()
    {
         Module1.akzx(NativeInstance);
        GC.KeepAlive(this);
    }
    
    public void PerformFromEnd(TopoDS_Shape FUntil)
    {
         Module1.akzw(NativeInstance, FUntil.NativeInstance);
        GC.KeepAlive(this);
    }
    
    public void PerformThruAll()
    {
         Module1.akzv(NativeInstance);
        GC.KeepAlive(this);
    }
    
    public void PerformUntilHeight(TopoDS_Shape Until, double Height)
    {
         Module1.akzu(NativeInstance, Until.NativeInstance, Height);
        GC.KeepAlive(this);
    }
    
    public void BossEdges(int sig)
    {
         Module1.akzt(NativeInstance, sig);
        GC.KeepAlive(this);
    }
}
