/*
 * Wraps a native 2D edge builder; Error returns its native error code, read through the base-class
 * pointer cast to this type.
 */
namespace TELVIBEX.Occt;

public unsafe sealed partial class BRepBuilderAPI_MakeEdge2d : BRepBuilderAPI_MakeShape
{
    public new BRepBuilderAPI_MakeEdge2d.BRepBuilderAPI_MakeEdge2d_* NativeInstance
    {
        get { return (BRepBuilderAPI_MakeEdge2d.BRepBuilderAPI_MakeEdge2d_*)_NativeInstance; }
    }

    public BRepBuilderAPI_EdgeError Error()
    {
        var __ret = Module1.BRepBuilderAPI_MakeEdge2d_Error(NativeInstance);
        GC.KeepAlive(this);
        return __ret;
    }
}
