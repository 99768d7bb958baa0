/*
 * Wraps a native BRepBuilderAPI_Collect object and forwards each call to its Module1 entry point,
 * passing the native pointers of the shape and builder arguments. Lifetime and disposal come from
 * CollectNativeBase, which owns the pointer field that this class reads through NativeInstance.
 */
namespace TELVIBEX.Occt;

public unsafe sealed partial class BRepBuilderAPI_Collect : CollectNativeBase
{
    /// <summary>
    /// Leaves deleteOnFinalize false, so disposing or finalizing this wrapper drops the pointer
    /// without destroying the native object.
    /// </summary>
    public BRepBuilderAPI_Collect(BRepBuilderAPI_Collect.BRepBuilderAPI_Collect_* nativeInstance)
        : base(nativeInstance, false)
    { }

    public BRepBuilderAPI_Collect(BRepBuilderAPI_Collect.BRepBuilderAPI_Collect_* nativeInstance, bool deleteOnFinalize)
        : base(nativeInstance, deleteOnFinalize)
    { }

    public BRepBuilderAPI_Collect.BRepBuilderAPI_Collect_* NativeInstance
    {
        get { return _NativeInstance; }
    }

    public void Add(TopoDS_Shape SI, BRepBuilderAPI_MakeShape MKS)
    {
        // Passes the native pointers of SI and MKS, so both must still wrap live native objects.
        Module1.BRepBuilderAPI_Collect_Add(NativeInstance, SI.NativeInstance, MKS.NativeInstance);
        // Keeps this wrapper reachable until the native call returns, so its finalizer cannot
        // release the native object during the call; every native call below uses the same
        // pattern.
        GC.KeepAlive(this);
    }

    public void AddGenerated(TopoDS_Shape S, TopoDS_Shape Gen)
    {
        Module1.BRepBuilderAPI_Collect_AddGenerated(NativeInstance, S.NativeInstance, Gen.NativeInstance);
        GC.KeepAlive(this);
    }

    public void AddModif(TopoDS_Shape S, TopoDS_Shape Mod)
    {
        Module1.BRepBuilderAPI_Collect_AddModif(NativeInstance, S.NativeInstance, Mod.NativeInstance);
        GC.KeepAlive(this);
    }

    public void Filter(TopoDS_Shape SF)
    {
        Module1.BRepBuilderAPI_Collect_Filter(NativeInstance, SF.NativeInstance);
        GC.KeepAlive(this);
    }
}
