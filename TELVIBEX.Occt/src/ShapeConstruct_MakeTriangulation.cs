/*
 * Exposes the base pointer cast to a native ShapeConstruct_MakeTriangulation.
 */
namespace TELVIBEX.Occt;

public sealed unsafe class ShapeConstruct_MakeTriangulation: BRepBuilderAPI_MakeShape
{
    public global::ShapeConstruct_MakeTriangulation* NativeInstance => (global::ShapeConstruct_MakeTriangulation*) _NativeInstance;
}
