using System;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

namespace TELVIBEX.Occt;

/// <summary>Describes functions to build fillets and chamfers on
/// the edges of a planar face.
/// 
/// A fillet or a chamfer is built between two edges,
/// i.e. between two curves on the surface.</summary>
public sealed class BRepFilletAPI_MakeFillet2d : BRepBuilderAPI_MakeShape
{
    public unsafe global::BRepFilletAPI_MakeFillet2d* NativeInstance => (global::BRepFilletAPI_MakeFillet2d*)_NativeInstance;

    public unsafe void Init(TopoDS_Face RefFace, TopoDS_Face ModFace)
    {
        // Two-face form. The one-face Init below calls the same native name with a single face.
        Module1.albs((global::BRepFilletAPI_MakeFillet2d*)_NativeInstance, RefFace.NativeInstance, ModFace.NativeInstance);
        GC.KeepAlive(this);
    }

    /// <summary>Initializes the algorithm with the face F.</summary>
    public unsafe void Init(TopoDS_Face F)
    {
        Module1.albs((global::BRepFilletAPI_MakeFillet2d*)_NativeInstance, F.NativeInstance);
        GC.KeepAlive(this);
    }

    /// <summary>Returns the number of fillets built.</summary>
    public unsafe int NbFillet()
    {
        // Reads the count straight from a fixed byte offset in the native object instead of
        // calling into it. It therefore depends on the native class layout staying unchanged.
        int ret = *(int *)(nint)((byte *)_NativeInstance + 92);
        GC.KeepAlive(this);
        return ret;
    }

    /// <summary>Returns the number of chamfers built.</summary>
    public unsafe int NbChamfer()
    {
        // Same direct field read as NbFillet at another offset. NbCurves, by contrast, goes
        // through a native call.
        int ret = *(int *)(nint)((byte *)_NativeInstance + 120);
        GC.KeepAlive(this);
        return ret;
    }

    /// <summary>Returns the number of curves built.</summary>
    public unsafe int NbCurves()
    {
        int ret = Module1.albl((global::BRepFilletAPI_MakeFillet2d*)_NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }
}
