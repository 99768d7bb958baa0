/*
 * Forwards a native BRepFeat_MakeRevol to Module1: Add registers an edge on a face, and the
 * Perform overloads share akys and differ by two shapes, one shape or an Angle. PerformThruAll and
 * PerformUntilAngle each have their own entry, and GC.KeepAlive(this) follows every call.
 */
using System;

namespace TELVIBEX.Occt;

public sealed unsafe class BRepFeat_MakeRevol: BRepFeat_Form
{
    public global::BRepFeat_MakeRevol* NativeInstance => (global::BRepFeat_MakeRevol*) _NativeInstance;
    
    public void Add(TopoDS_Edge E, TopoDS_Face OnFace)
    {
         Module1.akyt(NativeInstance, E.NativeInstance, OnFace.NativeInstance);
        GC.KeepAlive(this);
    }
    
    public void Perform(TopoDS_Shape From, TopoDS_Shape Until)
    {
         Module1.akys(NativeInstance, From.NativeInstance, Until.NativeInstance);
        GC.KeepAlive(this);
    }
    
    public void Perform(TopoDS_Shape Until)
    {
         Module1.akys(NativeInstance, Until.NativeInstance);
        GC.KeepAlive(this);
    }
    
    public void Perform(double Angle)
    {
         Module1.akys(NativeInstance, Angle);
        GC.KeepAlive(this);
    }
    
    public void PerformThruAll()
    {
         Module1.akyr(NativeInstance);
        GC.KeepAlive(this);
    }
    
    public void PerformUntilAngle(TopoDS_Shape Until, double Angle)
    {
         Module1.akyq(NativeInstance, Until.NativeInstance, Angle);
        GC.KeepAlive(this);
    }
}
