/*
 * Wrapper for elementary surfaces whose main job is picking the concrete wrapper for a native
 * pointer. CreateDowncasted runs five type checks in a fixed order: conical, cylindrical, plane,
 * spherical, toroidal. It builds the first match and otherwise falls back to a plain
 * Geom_ElementarySurface. Only a null pointer yields null.
 */
namespace TELVIBEX.Occt;

public unsafe partial class Geom_ElementarySurface : TELVIBEX.Occt.Geom_Surface
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe Geom_ElementarySurface(global::Geom_ElementarySurface* nativeInstance) : base((global::Geom_Surface*)nativeInstance)
    {
    }

    /// <summary>
    /// Always throws after the uninitialized base call, so instances come only from a native
    /// pointer.
    /// </summary>
    public Geom_ElementarySurface() : base(NativeInitTag.InitMode.Uninitialized)
    {
        throw new NotImplementedException("Native class is abstract");
    }

    public global::Geom_ElementarySurface* NativeInstance => (global::Geom_ElementarySurface*)_NativeInstance;

    public static Geom_ElementarySurface? CreateDowncasted(global::Geom_ElementarySurface* instance)
    {
        if (instance == null) return null;
        // Each descriptor function is identified only by its inline label. Because every matching
        // branch returns at once, a new subtype needs its own line before the fallback.
        if (Module1.ajbs((global::Standard_Transient*)instance, Module1.anas() /* Geom_ConicalSurface */)) return new TELVIBEX.Occt.Geom_ConicalSurface((global::Geom_ConicalSurface*)instance);
        if (Module1.ajbs((global::Standard_Transient*)instance, Module1.anar() /* Geom_CylindricalSurface */)) return new TELVIBEX.Occt.Geom_CylindricalSurface((global::Geom_CylindricalSurface*)instance);
        if (Module1.ajbs((global::Standard_Transient*)instance, Module1.anaq() /* Geom_Plane */)) return new TELVIBEX.Occt.Geom_Plane((global::Geom_Plane*)instance);
        if (Module1.ajbs((global::Standard_Transient*)instance, Module1.anap() /* Geom_SphericalSurface */)) return new TELVIBEX.Occt.Geom_SphericalSurface((global::Geom_SphericalSurface*)instance);
        if (Module1.ajbs((global::Standard_Transient*)instance, Module1.anao() /* Geom_ToroidalSurface */)) return new TELVIBEX.Occt.Geom_ToroidalSurface((global::Geom_ToroidalSurface*)instance);
        return new Geom_ElementarySurface(instance);
    }
}
