/*
 * Casts the shared base pointer for the one-axis, cone and cylinder wrappers; each derived
 * NativeInstance hides the inherited one, so the pointer type returned follows the static type of
 * the reference.
 */
namespace TELVIBEX.Occt;

public unsafe partial class BRepPrimAPI_MakeOneAxis: BRepBuilderAPI_MakeShape
{
    public global::BRepPrimAPI_MakeOneAxis* NativeInstance => (global::BRepPrimAPI_MakeOneAxis*) _NativeInstance;
}

public sealed unsafe partial class BRepPrimAPI_MakeCone: BRepPrimAPI_MakeOneAxis
{
    internal global::BRepPrimAPI_MakeCone* NativeInstance => (global::BRepPrimAPI_MakeCone*) _NativeInstance;
}

public sealed unsafe partial class BRepPrimAPI_MakeCylinder: BRepPrimAPI_MakeOneAxis
{
    internal global::BRepPrimAPI_MakeCylinder* NativeInstance => (global::BRepPrimAPI_MakeCylinder*) _NativeInstance;
}
