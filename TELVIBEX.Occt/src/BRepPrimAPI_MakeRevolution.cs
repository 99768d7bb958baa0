/*
 * Gives the revolution, sphere and torus wrappers their own NativeInstance casts of the base
 * pointer, each hiding the BRepPrimAPI_MakeOneAxis property, so the type returned follows the
 * static type of the reference.
 */
namespace TELVIBEX.Occt;

public sealed unsafe class BRepPrimAPI_MakeRevolution: BRepPrimAPI_MakeOneAxis
{
    public global::BRepPrimAPI_MakeRevolution* NativeInstance => (global::BRepPrimAPI_MakeRevolution*) _NativeInstance;
}

public sealed unsafe partial class BRepPrimAPI_MakeSphere: BRepPrimAPI_MakeOneAxis
{
    internal global::BRepPrimAPI_MakeSphere* NativeInstance => (global::BRepPrimAPI_MakeSphere*) _NativeInstance;
}

public sealed unsafe class BRepPrimAPI_MakeTorus: BRepPrimAPI_MakeOneAxis
{
    public global::BRepPrimAPI_MakeTorus* NativeInstance => (global::BRepPrimAPI_MakeTorus*) _NativeInstance;
}
