/*
 * Wraps a native edge builder; Error returns the native error code for the build.
 */
namespace TELVIBEX.Occt;

public unsafe sealed partial class BRepBuilderAPI_MakeEdge : BRepBuilderAPI_MakeShape
{
    /// <summary>
    /// Hides the base property and casts the same stored pointer, so it is valid only when that
    /// pointer addresses an edge builder.
    /// </summary>
    public new BRepBuilderAPI_MakeEdge.BRepBuilderAPI_MakeEdge_* NativeInstance
    {
        get { return (BRepBuilderAPI_MakeEdge.BRepBuilderAPI_MakeEdge_*)_NativeInstance; }
    }

    public BRepBuilderAPI_EdgeError Error()
    {
        var __ret = Module1.BRepBuilderAPI_MakeEdge_Error(NativeInstance);
        GC.KeepAlive(this);
        return __ret;
    }
}
