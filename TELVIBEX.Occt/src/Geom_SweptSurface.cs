/*
 * Wrapper for swept surfaces whose main job is picking the concrete wrapper for a native pointer.
 * CreateDowncasted checks linear extrusion, then revolution, and otherwise returns a plain
 * Geom_SweptSurface; null gives null.
 */
namespace TELVIBEX.Occt;

public unsafe partial class Geom_SweptSurface : TELVIBEX.Occt.Geom_Surface
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe Geom_SweptSurface(global::Geom_SweptSurface* nativeInstance) : base((global::Geom_Surface*)nativeInstance)
    {
    }

    /// <summary>
    /// Always throws after the uninitialized base call, so instances exist only around a native
    /// pointer.
    /// </summary>
    public Geom_SweptSurface() : base(NativeInitTag.InitMode.Uninitialized)
    {
        throw new NotImplementedException("Native class is abstract");
    }

    public global::Geom_SweptSurface* NativeInstance => (global::Geom_SweptSurface*)_NativeInstance;

    public static Geom_SweptSurface? CreateDowncasted(global::Geom_SweptSurface* instance)
    {
        if (instance == null) return null;
        // The first true Module1.ajbs result decides the wrapper; descriptors are known only by
        // their inline labels.
        if (Module1.ajbs((global::Standard_Transient*)instance, Module1.amvy() /* Geom_SurfaceOfLinearExtrusion */)) return new TELVIBEX.Occt.Geom_SurfaceOfLinearExtrusion((global::Geom_SurfaceOfLinearExtrusion*)instance);
        if (Module1.ajbs((global::Standard_Transient*)instance, Module1.amvx() /* Geom_SurfaceOfRevolution */)) return new TELVIBEX.Occt.Geom_SurfaceOfRevolution((global::Geom_SurfaceOfRevolution*)instance);
        return new Geom_SweptSurface(instance);
    }
}
