using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace TELVIBEX.Occt;

/// <summary>The MakeChamfer class implements an algorithm to build
/// chamfers on edges of a shell or a solid.
/// 
/// Either a constant chamfer length on all edges
/// or two chamfer lengths, symetrical or not, on all edges
/// or a length and an angle on all edges
/// </summary>
public sealed class BRepFilletAPI_MakeChamfer : BRepFilletAPI_LocalOperation
{
    public unsafe global::BRepFilletAPI_MakeChamfer* NativeInstance => (global::BRepFilletAPI_MakeChamfer*)_NativeInstance;

    /// <summary>
    /// IC in the methods below is a contour index. Both Add overloads call one native name, and the
    /// native overload is chosen by argument types, so parameter order must match.
    /// </summary>
    public unsafe void Add(double Dis1, double Dis2, TopoDS_Edge E, TopoDS_Face F)
    {
        // Only the native pointers of E and F are passed. Those wrappers are not kept alive by
        // this call; only this one is.
        Module1.alcw((global::BRepFilletAPI_MakeChamfer*)_NativeInstance, Dis1, Dis2, E.NativeInstance, F.NativeInstance);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// This is the single-distance form, and unlike the two-distance and distance-angle forms it
    /// takes no face.
    /// </summary>
    public unsafe void Add(double Dis, TopoDS_Edge E)
    {
        Module1.alcw((global::BRepFilletAPI_MakeChamfer*)_NativeInstance, Dis, E.NativeInstance);
        GC.KeepAlive(this);
    }

    public unsafe void SetDist(double Dis, int IC, TopoDS_Face F)
    {
        Module1.alcy((global::BRepFilletAPI_MakeChamfer*)_NativeInstance, Dis, IC, F.NativeInstance);
        GC.KeepAlive(this);
    }

    public unsafe void SetDists(double Dis1, double Dis2, int IC, TopoDS_Face F)
    {
        Module1.alcv((global::BRepFilletAPI_MakeChamfer*)_NativeInstance, Dis1, Dis2, IC, F.NativeInstance);
        GC.KeepAlive(this);
    }

    /// <summary> Adds chamfer to edge E according to values Dis and Angle</summary>
    /// <param name="Dis"> first parameter to set the chamfer</param>
    /// <param name="Angle"> second parameter to set the chamfer</param>
    /// <param name="E"> edge to chamfer</param>
    /// <param name="F"> start face to process chamfering</param>
    public unsafe void AddDA(double Dis, double Angle, TopoDS_Edge E, TopoDS_Face F)
    {
        Module1.alct((global::BRepFilletAPI_MakeChamfer*)_NativeInstance, Dis, Angle, E.NativeInstance, F.NativeInstance);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Distance-angle counterpart of AddDA for an existing contour IC. IsDistanceAngle reports
    /// whether a contour uses this form.
    /// </summary>
    public unsafe void SetDistAngle(double Dis, double Angle, int IC, TopoDS_Face F)
    {
        Module1.alcs((global::BRepFilletAPI_MakeChamfer*)_NativeInstance, Dis, Angle, IC, F.NativeInstance);
        GC.KeepAlive(this);
    }

    /// <summary>Returns if contour IC is symmetric. Result is
    /// false if the contour has not been defined.</summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsSymetric(int IC)
    {
        // The native result is a one-byte bool, and the return is marshalled the same way so true
        // and false keep their values.
        bool ret = Module1.alcq((global::BRepFilletAPI_MakeChamfer*)_NativeInstance, IC);
        GC.KeepAlive(this);
        return ret;
    }

    /// <summary> Returns if contour IC defines two chamfer distances</summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsTwoDistances(int IC)
    {
        bool ret = Module1.alcp((global::BRepFilletAPI_MakeChamfer*)_NativeInstance, IC);
        GC.KeepAlive(this);
        return ret;
    }

    /// <summary> Returns if contour IC defines the chamfer length and angle</summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDistanceAngle(int IC)
    {
        bool ret = Module1.alco((global::BRepFilletAPI_MakeChamfer*)_NativeInstance, IC);
        GC.KeepAlive(this);
        return ret;
    }
}
