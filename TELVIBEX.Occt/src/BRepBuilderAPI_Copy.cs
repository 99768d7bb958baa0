/*
 * Copies a shape through the native copy builder. Every Perform overload ends in the same native
 * entry point and differs only in which flags it fills in, each flag sent as a byte of 1 or 0.
 */
namespace TELVIBEX.Occt;

public unsafe sealed partial class BRepBuilderAPI_Copy : BRepBuilderAPI_ModifyShape
{
    public new BRepBuilderAPI_Copy.BRepBuilderAPI_Copy_* NativeInstance
    {
        get { return (BRepBuilderAPI_Copy.BRepBuilderAPI_Copy_*)_NativeInstance; }
    }

    public void Perform(TopoDS_Shape S)
    {
        // Same as Perform(S, true, false): geometry is copied and the mesh is not.
        Module1.BRepBuilderAPI_Copy_Perform_0(NativeInstance, S.NativeInstance, 1, 0);
        GC.KeepAlive(this);
    }

    public void Perform(TopoDS_Shape S, bool copyGeom)
    {
        // copyMesh is sent as 0 here.
        Module1.BRepBuilderAPI_Copy_Perform_0(NativeInstance, S.NativeInstance, (copyGeom)?((byte)1):((byte)0), 0);
        GC.KeepAlive(this);
    }

    public void Perform(TopoDS_Shape S, bool copyGeom, bool copyMesh)
    {
        Module1.BRepBuilderAPI_Copy_Perform_0(NativeInstance, S.NativeInstance, (copyGeom)?((byte)1):((byte)0), (copyMesh)?((byte)1):((byte)0));
        GC.KeepAlive(this);
    }
}
