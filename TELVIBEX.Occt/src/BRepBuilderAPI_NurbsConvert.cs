/*
 * Wraps a native NURBS conversion builder; both Perform overloads call one native entry point with
 * the shape and a copy flag byte.
 */
namespace TELVIBEX.Occt;

public unsafe sealed partial class BRepBuilderAPI_NurbsConvert : BRepBuilderAPI_ModifyShape
{
    public new BRepBuilderAPI_NurbsConvert.BRepBuilderAPI_NurbsConvert_* NativeInstance
    {
        get { return (BRepBuilderAPI_NurbsConvert.BRepBuilderAPI_NurbsConvert_*)_NativeInstance; }
    }

    public void Perform(TopoDS_Shape S)
    {
        // Same as Perform(S, false), because the copy flag is sent as 0.
        Module1.BRepBuilderAPI_NurbsConvert_Perform_0(NativeInstance, S.NativeInstance, 0);
        GC.KeepAlive(this);
    }

    public void Perform(TopoDS_Shape S, bool Copy)
    {
        Module1.BRepBuilderAPI_NurbsConvert_Perform_0(NativeInstance, S.NativeInstance, (Copy)?((byte)1):((byte)0));
        GC.KeepAlive(this);
    }
}
