/*
 * Wraps a native plane with no operations of its own. All behavior comes from the
 * Geom_ElementarySurface base.
 */
namespace TELVIBEX.Occt;

public sealed unsafe partial class Geom_Plane : TELVIBEX.Occt.Geom_ElementarySurface
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    internal unsafe Geom_Plane(global::Geom_Plane* nativeInstance) : base((global::Geom_ElementarySurface*)nativeInstance)
    {
    }

    internal global::Geom_Plane* NativeInstance => (global::Geom_Plane*)_NativeInstance;

    /// <summary>
    /// Internal factory without a null or type test; Geom_ElementarySurface.CreateDowncasted is the
    /// checked route.
    /// </summary>
    internal static Geom_Plane? CreateDowncasted(global::Geom_Plane* instance)
    {
        return new TELVIBEX.Occt.Geom_Plane(instance);
    }
}
