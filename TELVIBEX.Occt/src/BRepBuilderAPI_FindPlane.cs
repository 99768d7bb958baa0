/*
 * Wraps a native plane-search object. Init passes a shape and a tolerance to the native search,
 * and Found reports whether a plane was found. Ownership and disposal come from
 * FindPlaneNativeBase.
 */
namespace TELVIBEX.Occt;

public unsafe sealed partial class BRepBuilderAPI_FindPlane : FindPlaneNativeBase
{
    /// <summary>
    /// Does not take ownership, because deleteOnFinalize is false.
    /// </summary>
    public BRepBuilderAPI_FindPlane(BRepBuilderAPI_FindPlane.BRepBuilderAPI_FindPlane_* nativeInstance)
        : base(nativeInstance, false)
    { }

    public BRepBuilderAPI_FindPlane(BRepBuilderAPI_FindPlane.BRepBuilderAPI_FindPlane_* nativeInstance, bool deleteOnFinalize)
        : base(nativeInstance, deleteOnFinalize)
    { }

    public BRepBuilderAPI_FindPlane.BRepBuilderAPI_FindPlane_* NativeInstance
    {
        get { return _NativeInstance; }
    }

    public void Init(TopoDS_Shape S)
    {
        // Passes -1 as the tolerance when none is given.
        Module1.BRepBuilderAPI_FindPlane_Init_0(NativeInstance, S.NativeInstance, -1d);
        GC.KeepAlive(this);
    }

    public void Init(TopoDS_Shape S, double Tol)
    {
        Module1.BRepBuilderAPI_FindPlane_Init_0(NativeInstance, S.NativeInstance, Tol);
        GC.KeepAlive(this);
    }

    public bool Found()
    {
        var __ret = Module1.BRepBuilderAPI_FindPlane_Found(NativeInstance);
        GC.KeepAlive(this);
        // A nonzero native result maps to true.
        return __ret != 0;
    }
}
