/*
 * Wraps a native polygon builder. Vertices are passed one at a time with Add, Added converts the
 * native answer to a bool, and Close asks the native builder to close the polygon.
 */
namespace TELVIBEX.Occt;

public unsafe sealed partial class BRepBuilderAPI_MakePolygon : BRepBuilderAPI_MakeShape
{
    public new BRepBuilderAPI_MakePolygon.BRepBuilderAPI_MakePolygon_* NativeInstance
    {
        get { return (BRepBuilderAPI_MakePolygon.BRepBuilderAPI_MakePolygon_*)_NativeInstance; }
    }

    public void Add(TopoDS_Vertex V)
    {
        Module1.BRepBuilderAPI_MakePolygon_Add_0(NativeInstance, V.NativeInstance);
        GC.KeepAlive(this);
    }

    public bool Added()
    {
        var __ret = Module1.BRepBuilderAPI_MakePolygon_Added(NativeInstance);
        GC.KeepAlive(this);
        // Any nonzero native byte becomes true.
        return __ret != 0;
    }

    public void Close()
    {
        Module1.BRepBuilderAPI_MakePolygon_Close(NativeInstance);
        GC.KeepAlive(this);
    }
}
