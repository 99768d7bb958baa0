namespace TELVIBEX.Occt;

public sealed unsafe partial class Geom_SurfaceOfLinearExtrusion : TELVIBEX.Occt.Geom_SweptSurface
{
    public global::Geom_SurfaceOfLinearExtrusion* NativeInstance => (global::Geom_SurfaceOfLinearExtrusion*)_NativeInstance;

    /// <summary>
    /// No kind test is made; the pointer is wrapped as given, with no null check.
    /// </summary>
    public static Geom_SurfaceOfLinearExtrusion? CreateDowncasted(global::Geom_SurfaceOfLinearExtrusion* instance)
    {
        return new Geom_SurfaceOfLinearExtrusion(instance);
    }
}
