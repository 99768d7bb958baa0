/*
 * Base wrapper for native conic curves, whose main work is choosing the right subtype wrapper.
 * CreateDowncasted tests a native pointer against four subtype descriptors in a fixed order and
 * returns the first matching wrapper. If nothing matches, it falls back to a plain Geom_Conic.
 */
namespace TELVIBEX.Occt;

public unsafe partial class Geom_Conic : TELVIBEX.Occt.Geom_Curve
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe Geom_Conic(global::Geom_Conic* nativeInstance) : base((global::Geom_Curve*)nativeInstance)
    {
    }

    /// <summary>
    /// Calls the base in Uninitialized mode and then always throws, so no Geom_Conic exists without
    /// a native pointer.
    /// </summary>
    public Geom_Conic() : base(NativeInitTag.InitMode.Uninitialized)
    {
        throw new NotImplementedException("Native class is abstract");
    }

    public global::Geom_Conic* NativeInstance => (global::Geom_Conic*)_NativeInstance;

    public static Geom_Conic? CreateDowncasted(global::Geom_Conic* instance)
    {
        // A null pointer gives null here; every non-null pointer gets some wrapper.
        if (instance == null) return null;
        // Each test passes the instance and the descriptor labelled in the inline comment to
        // Module1.ajbs. The first true result decides the wrapper, and later checks are skipped.
        if (Module1.ajbs((global::Standard_Transient*)instance, Module1.anbb() /* Geom_Circle */)) return new TELVIBEX.Occt.Geom_Circle((global::Geom_Circle*)instance);
        if (Module1.ajbs((global::Standard_Transient*)instance, Module1.anba() /* Geom_Ellipse */)) return new TELVIBEX.Occt.Geom_Ellipse((global::Geom_Ellipse*)instance);
        if (Module1.ajbs((global::Standard_Transient*)instance, Module1.anaz() /* Geom_Hyperbola */)) return new TELVIBEX.Occt.Geom_Hyperbola((global::Geom_Hyperbola*)instance);
        if (Module1.ajbs((global::Standard_Transient*)instance, Module1.anay() /* Geom_Parabola */)) return new TELVIBEX.Occt.Geom_Parabola((global::Geom_Parabola*)instance);
        return new Geom_Conic(instance);
    }
}
