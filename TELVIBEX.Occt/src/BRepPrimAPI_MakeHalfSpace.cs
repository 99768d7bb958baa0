/*
 * Exposes the base pointer cast to a native BRepPrimAPI_MakeHalfSpace.
 */
namespace TELVIBEX.Occt;

public sealed unsafe class BRepPrimAPI_MakeHalfSpace: BRepBuilderAPI_MakeShape
{
    public global::BRepPrimAPI_MakeHalfSpace* NativeInstance => (global::BRepPrimAPI_MakeHalfSpace*) _NativeInstance;
}
