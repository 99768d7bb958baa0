using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace TELVIBEX.Occt;

/// <summary>The MakeFillet class implements an algorithm to build
/// fillets on the edges of a shell or a solid.
/// 
/// A fillet is either a constant radius fillet or a variable
/// radius fillet on one or several edges
/// </summary>
public sealed class BRepFilletAPI_MakeFillet : BRepFilletAPI_LocalOperation
{
    public unsafe global::BRepFilletAPI_MakeFillet* NativeInstance => (global::BRepFilletAPI_MakeFillet*)_NativeInstance;

    /// <summary>Initializes the algorithm with additional parameters.
    /// - <br/>
    /// - Tang: min angle for C1 propagation (0 by default) <br/>
    /// - Tesp: control of spine discretization (1.e-4 by default) <br/>
    /// - T2d:  computation tolerance in 2d (1.e-5 by default) <br/>
    /// - TApp3d: computation parameter in 3d (1.e-4 by default) <br/>
    /// - TolApp2d: approximation in 2d (1.e-4 by default)<br/>
    /// - Fleche: maximum sagging (0.1 by default)</summary>
    public unsafe void SetParams(double Tang, double Tesp, double T2d, double TApp3d, double TolApp2d, double Fleche)
    {
        // All six values pass to the native algorithm without any check on the managed side.
        Module1.alcm((global::BRepFilletAPI_MakeFillet*)_NativeInstance, Tang, Tesp, T2d, TApp3d, TolApp2d, Fleche);
        GC.KeepAlive(this);
    }

    /// <summary>Sets the continuity between surfaces of the fillet.</summary>
    public unsafe void SetContinuity(GeomAbs_Shape InternalContinuity, double AngularTolerance)
    {
        // The enum is cast number for number, so the managed GeomAbs_Shape must keep the native
        // numeric values.
        Module1.alcl((global::BRepFilletAPI_MakeFillet*)_NativeInstance, (global::GeomAbs_Shape)InternalContinuity, AngularTolerance);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// The three Add overloads share one native name, and the overload is picked by argument types,
    /// so keep argument order and types as they are.
    /// </summary>
    public unsafe void Add(TColgp_Array1OfPnt2d UandR, TopoDS_Edge E)
    {
        // Only the native pointers of UandR and E are handed over. Those wrappers are not kept
        // alive by this call, so callers must keep them alive until it returns.
        Module1.alck((global::BRepFilletAPI_MakeFillet*)_NativeInstance, UandR.NativeInstance, E.NativeInstance);
        GC.KeepAlive(this);
    }

    public unsafe void Add(double R1, double R2, TopoDS_Edge E)
    {
        Module1.alck((global::BRepFilletAPI_MakeFillet*)_NativeInstance, R1, R2, E.NativeInstance);
        GC.KeepAlive(this);
    }

    public unsafe void Add(double Radius, TopoDS_Edge E)
    {
        Module1.alck((global::BRepFilletAPI_MakeFillet*)_NativeInstance, Radius, E.NativeInstance);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// The SetRadius overloads address contour IC through a vertex, an edge or an index IinC. They
    /// all route to one native name, selected by argument types.
    /// </summary>
    public unsafe void SetRadius(double Radius, int IC, TopoDS_Vertex V)
    {
        Module1.alch((global::BRepFilletAPI_MakeFillet*)_NativeInstance, Radius, IC, V.NativeInstance);
        GC.KeepAlive(this);
    }

    public unsafe void SetRadius(double Radius, int IC, TopoDS_Edge E)
    {
        Module1.alch((global::BRepFilletAPI_MakeFillet*)_NativeInstance, Radius, IC, E.NativeInstance);
        GC.KeepAlive(this);
    }

    public unsafe void SetRadius(TColgp_Array1OfPnt2d UandR, int IC, int IinC)
    {
        Module1.alch((global::BRepFilletAPI_MakeFillet*)_NativeInstance, UandR.NativeInstance, IC, IinC);
        GC.KeepAlive(this);
    }

    public unsafe void SetRadius(double R1, double R2, int IC, int IinC)
    {
        Module1.alch((global::BRepFilletAPI_MakeFillet*)_NativeInstance, R1, R2, IC, IinC);
        GC.KeepAlive(this);
    }

    public unsafe void SetRadius(double Radius, int IC, int IinC)
    {
        Module1.alch((global::BRepFilletAPI_MakeFillet*)_NativeInstance, Radius, IC, IinC);
        GC.KeepAlive(this);
    }

    /// <summary>Returns if the <br/>
    /// ContourIndex contour theContourIndex is constant. <br/>
    /// Returns false if the ContourIndex contour theContourIndex of specified edge theEdge has not been defined.</summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsConstant(int IC, TopoDS_Edge E)
    {
        bool ret = Module1.alcj((global::BRepFilletAPI_MakeFillet*)_NativeInstance, IC, E.NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }

    /// <summary>Returns if the <br/>
    /// ContourIndex contour theContourIndex is constant. <br/>
    /// Returns false if the <br/>
    /// ContourIndex contour theContourIndex has not been defined.</summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsConstant(int IC)
    {
        bool ret = Module1.alcj((global::BRepFilletAPI_MakeFillet*)_NativeInstance, IC);
        GC.KeepAlive(this);
        return ret;
    }

    /// <summary>
    /// Edge-specific counterpart of Radius(IC), which is documented below. E selects which part of
    /// contour IC is read.
    /// </summary>
    public unsafe double Radius(int IC, TopoDS_Edge E)
    {
        double ret = Module1.alci((global::BRepFilletAPI_MakeFillet*)_NativeInstance, IC, E.NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }

    /// <summary>Returns the radius of the fillet of contour IC.</summary>
    public unsafe double Radius(int IC)
    {
        double ret = Module1.alci((global::BRepFilletAPI_MakeFillet*)_NativeInstance, IC);
        GC.KeepAlive(this);
        return ret;
    }

    public unsafe void SetFilletShape(ChFi3d_FilletShape FShape)
    {
        // Cast value for value to the native ChFi3d_FilletShape, and GetFilletShape casts back the
        // same way. Both enums must keep matching numbers.
        Module1.alcf((global::BRepFilletAPI_MakeFillet*)_NativeInstance, (global::ChFi3d_FilletShape)FShape);
        GC.KeepAlive(this);
    }

    /// <summary>Returns the fillet radius computing mode</summary>
    public unsafe ChFi3d_FilletShape GetFilletShape()
    {
        global::ChFi3d_FilletShape ret = Module1.alce((global::BRepFilletAPI_MakeFillet*)_NativeInstance);
        GC.KeepAlive(this);
        return (ChFi3d_FilletShape)ret;
    }

    /// <summary>Returns the number of surfaces built.</summary>
    public unsafe int NbSurfaces()
    {
        int ret = Module1.alcd((global::BRepFilletAPI_MakeFillet*)_NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }

    /// <summary>
    /// NbFaultyContours, FaultyContour, NbComputedSurfaces and NbFaultyVertices only read state
    /// from the native algorithm and change nothing.
    /// </summary>
    public unsafe int NbFaultyContours()
    {
        int ret = Module1.alcb((global::BRepFilletAPI_MakeFillet*)_NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }

    public unsafe int FaultyContour(int I)
    {
        int ret = Module1.alca((global::BRepFilletAPI_MakeFillet*)_NativeInstance, I);
        GC.KeepAlive(this);
        return ret;
    }

    public unsafe int NbComputedSurfaces(int IC)
    {
        int ret = Module1.albz((global::BRepFilletAPI_MakeFillet*)_NativeInstance, IC);
        GC.KeepAlive(this);
        return ret;
    }

    public unsafe int NbFaultyVertices()
    {
        int ret = Module1.albx((global::BRepFilletAPI_MakeFillet*)_NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool HasResult()
    {
        // Uses one-byte bool marshalling, as in the other predicates of this class.
        bool ret = Module1.albv((global::BRepFilletAPI_MakeFillet*)_NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }
}
