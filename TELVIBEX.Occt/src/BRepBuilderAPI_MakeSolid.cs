/*
 * Wraps a native solid builder. Add passes each shell's native pointer to it, and the builder
 * pointer is the base-class pointer reinterpreted as a solid builder.
 */
namespace TELVIBEX.Occt;

public unsafe sealed partial class BRepBuilderAPI_MakeSolid : BRepBuilderAPI_MakeShape
{
    public new BRepBuilderAPI_MakeSolid.BRepBuilderAPI_MakeSolid_* NativeInstance
    {
        get { return (BRepBuilderAPI_MakeSolid.BRepBuilderAPI_MakeSolid_*)_NativeInstance; }
    }

    public void Add(TopoDS_Shell S)
    {
        Module1.BRepBuilderAPI_MakeSolid_Add_0(NativeInstance, S.NativeInstance);
        GC.KeepAlive(this);
    }
}
