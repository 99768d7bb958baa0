/*
 * Exposes a mesh-based shape builder's native pointer, typed as its own class.
 */
namespace TELVIBEX.Occt;

public sealed unsafe class BRepBuilderAPI_MakeShapeOnMesh : BRepBuilderAPI_MakeShape
{
    public global::BRepBuilderAPI_MakeShapeOnMesh* NativeInstance => (global::BRepBuilderAPI_MakeShapeOnMesh*) _NativeInstance;
}
