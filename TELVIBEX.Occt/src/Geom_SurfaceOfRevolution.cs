/*
 * Wraps a native revolution surface with no operations of its own, adding only a typed native
 * pointer and a factory.
 */
namespace TELVIBEX.Occt;

public sealed unsafe partial class Geom_SurfaceOfRevolution : TELVIBEX.Occt.Geom_SweptSurface
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe Geom_SurfaceOfRevolution(global::Geom_SurfaceOfRevolution* nativeInstance) : base((global::Geom_SweptSurface*)nativeInstance)
    {
    }

    public global::Geom_SurfaceOfRevolution* NativeInstance => (global::Geom_SurfaceOfRevolution*)_NativeInstance;

    /// <summary>
    /// Wraps the pointer as given, without a null or type test.
    /// </summary>
    public static Geom_SurfaceOfRevolution? CreateDowncasted(global::Geom_SurfaceOfRevolution* instance)
    {
        return new Geom_SurfaceOfRevolution(instance);
    }
}
