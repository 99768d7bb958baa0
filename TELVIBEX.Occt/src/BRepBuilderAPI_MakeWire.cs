/*
 * Wraps a native wire builder that takes edges, whole wires or lists of shapes through Add and
 * reports the native error code through Error.
 */
namespace TELVIBEX.Occt;

public unsafe sealed partial class BRepBuilderAPI_MakeWire : BRepBuilderAPI_MakeShape
{
    public new BRepBuilderAPI_MakeWire.BRepBuilderAPI_MakeWire_* NativeInstance
    {
        get { return (BRepBuilderAPI_MakeWire.BRepBuilderAPI_MakeWire_*)_NativeInstance; }
    }

    /// <summary>
    /// Each Add overload goes to its own native entry point, chosen at compile time by the
    /// argument's static type: lists go to _0, wires to _1 and edges to _2.
    /// </summary>
    public void Add(TopTools_ListOfShape L)
    {
        Module1.BRepBuilderAPI_MakeWire_Add_0(NativeInstance, L.NativeInstance);
        GC.KeepAlive(this);
    }

    public void Add(TopoDS_Wire W)
    {
        Module1.BRepBuilderAPI_MakeWire_Add_1(NativeInstance, W.NativeInstance);
        GC.KeepAlive(this);
    }

    public void Add(TopoDS_Edge E)
    {
        Module1.BRepBuilderAPI_MakeWire_Add_2(NativeInstance, E.NativeInstance);
        GC.KeepAlive(this);
    }

    public BRepBuilderAPI_WireError Error()
    {
        var __ret = Module1.BRepBuilderAPI_MakeWire_Error(NativeInstance);
        GC.KeepAlive(this);
        return __ret;
    }
}
