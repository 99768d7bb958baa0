namespace TELVIBEX.Occt;

/// <summary>
/// Describes functions to build parametric  wedges.
/// </summary>
public sealed unsafe class BRepPrimAPI_MakeWedge: BRepBuilderAPI_MakeShape
{
    /// <summary>
    /// This is the inherited pointer, cast to the wedge builder's type.
    /// </summary>
    public global::BRepPrimAPI_MakeWedge* NativeInstance => (global::BRepPrimAPI_MakeWedge*) _NativeInstance;
}
