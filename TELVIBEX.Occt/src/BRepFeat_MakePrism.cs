/*
 * Forwards a native BRepFeat_MakePrism to Module1, one call per method, with GC.KeepAlive(this)
 * after each so the wrapper outlives the call. The Perform overloads share akyz and differ by
 * arguments: From and Until shapes, Until alone, or a Length.
 */
using System;

namespace TELVIBEX.Occt;

public sealed unsafe class BRepFeat_MakePrism: BRepFeat_Form
{
    public global::BRepFeat_MakePrism* NativeInstance => (global::BRepFeat_MakePrism*) _NativeInstance;
    
    public void Add(TopoDS_Edge E, TopoDS_Face OnFace)
    {
         Module1.akza(NativeInstance, E.NativeInstance, OnFace.NativeInstance);
        GC.KeepAlive(this);
    }
    
    public void Perform(TopoDS_Shape From, TopoDS_Shape Until)
    {
         Module1.akyz(NativeInstance, From.NativeInstance, Until.NativeInstance);
        GC.KeepAlive(this);
    }
    
    public void Perform(TopoDS_Shape Until)
    {
         Module1.akyz(NativeInstance, Until.NativeInstance);
        GC.KeepAlive(this);
    }
    
    public void Perform(double Length)
    {
         Module1.akyz(NativeInstance, Length);
        GC.KeepAlive(this);
    }
    
    public void PerformUntilEnd()
    {
         Module1.akyy(NativeInstance);
        GC.KeepAlive(this);
    }
    
    public void PerformFromEnd(TopoDS_Shape FUntil)
    {
         Module1.akyx(NativeInstance, FUntil.NativeInstance);
        GC.KeepAlive(this);
    }
    
    public void PerformThruAll()
    {
         Module1.akyw(NativeInstance);
        GC.KeepAlive(this);
    }
    
    /// <summary>
    /// Sends the Until shape and Length together to akyv, an entry separate from the
    /// single-argument Perform(Length).
    /// </summary>
    public void PerformUntilHeight(TopoDS_Shape Until, double Length)
    {
         Module1.akyv(NativeInstance, Until.NativeInstance, Length);
        GC.KeepAlive(this);
    }
}
