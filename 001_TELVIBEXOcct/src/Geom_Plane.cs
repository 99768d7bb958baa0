namespace TELVIBEX.Occt;

public sealed unsafe partial class Geom_Plane : TELVIBEX.Occt.Geom_ElementarySurface
{
    public global::Geom_Plane* NativeInstance => (global::Geom_Plane*)_NativeInstance;

    /// <summary>
    /// No kind test is made; the pointer is wrapped as given.
    /// </summary>
    public static Geom_Plane? CreateDowncasted(global::Geom_Plane* instance)
    {
        return new TELVIBEX.Occt.Geom_Plane(instance);
    }
}
