namespace TELVIBEX.Occt;

/// <summary>
/// The abstract class Point  describes the general
/// properties of a point in 3D space.
/// </summary>
public partial class Geom_Point : Geom_Geometry
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe Geom_Point(global::Geom_Point* nativeInstance) : base((global::Geom_Geometry*)nativeInstance)
    {
    }

    public unsafe global::Geom_Point* NativeInstance => (global::Geom_Point*) _NativeInstance;

    public static unsafe Geom_Point CreateDowncasted(global::Geom_Point* instance) {
        if (instance == null) return null;

        // The test picks the more derived wrapper first; anything it rejects falls back to a plain
        // Geom_Point.
        if (Module1.ajbs((global::Standard_Transient*) instance, Module1.anbk())) return new Geom_CartesianPoint((global::Geom_CartesianPoint*) instance);
        return new Geom_Point(instance);
    }
}
