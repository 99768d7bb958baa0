/*
 * Wraps a native vertex builder, adding only a NativeInstance cast of the base-class pointer.
 */
namespace TELVIBEX.Occt;

public unsafe sealed partial class BRepBuilderAPI_MakeVertex : BRepBuilderAPI_MakeShape
{
    public new BRepBuilderAPI_MakeVertex.BRepBuilderAPI_MakeVertex_* NativeInstance
    {
        get { return (BRepBuilderAPI_MakeVertex.BRepBuilderAPI_MakeVertex_*)_NativeInstance; }
    }
}
