/*
 * Wraps a native linear-extrusion surface with no operations of its own, adding only a typed
 * native pointer and a factory.
 */
namespace TELVIBEX.Occt;

public sealed unsafe partial class Geom_SurfaceOfLinearExtrusion : TELVIBEX.Occt.Geom_SweptSurface
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe Geom_SurfaceOfLinearExtrusion(global::Geom_SurfaceOfLinearExtrusion* nativeInstance) : base((global::Geom_SweptSurface*)nativeInstance)
    {
    }

    public global::Geom_SurfaceOfLinearExtrusion* NativeInstance => (global::Geom_SurfaceOfLinearExtrusion*)_NativeInstance;

    /// <summary>
    /// Wraps the pointer as given; Geom_SweptSurface.CreateDowncasted is where the type check
    /// happens.
    /// </summary>
    public static Geom_SurfaceOfLinearExtrusion? CreateDowncasted(global::Geom_SurfaceOfLinearExtrusion* instance)
    {
        return new Geom_SurfaceOfLinearExtrusion(instance);
    }
}
