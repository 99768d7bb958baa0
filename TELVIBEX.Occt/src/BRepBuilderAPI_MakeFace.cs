/*
 * Wraps a native face builder. Init seeds it with an existing face, Add passes further wires to
 * it, and Error returns the native error code. The pointer comes from the base class and is
 * reinterpreted as a face builder.
 */
namespace TELVIBEX.Occt;

public unsafe sealed partial class BRepBuilderAPI_MakeFace : BRepBuilderAPI_MakeShape
{
    public new BRepBuilderAPI_MakeFace.BRepBuilderAPI_MakeFace_* NativeInstance
    {
        get { return (BRepBuilderAPI_MakeFace.BRepBuilderAPI_MakeFace_*)_NativeInstance; }
    }

    public void Init(TopoDS_Face F)
    {
        Module1.BRepBuilderAPI_MakeFace_Init_0(NativeInstance, F.NativeInstance);
        GC.KeepAlive(this);
    }

    public void Add(TopoDS_Wire W)
    {
        // Passes the wire's native pointer, so W must still wrap a live native object.
        Module1.BRepBuilderAPI_MakeFace_Add_0(NativeInstance, W.NativeInstance);
        GC.KeepAlive(this);
    }

    public BRepBuilderAPI_FaceError Error()
    {
        var __ret = Module1.BRepBuilderAPI_MakeFace_Error(NativeInstance);
        GC.KeepAlive(this);
        return __ret;
    }
}
