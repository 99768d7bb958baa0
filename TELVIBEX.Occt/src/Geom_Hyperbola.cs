/*
 * Wraps a native hyperbola and forwards the hyperbola, major-radius and minor-radius setters to
 * Module1. It also forwards reads of focal distance, both radii and parameter. Unlike the ellipse
 * wrapper, its constructor, native pointer and factory are public.
 */
namespace TELVIBEX.Occt;

public sealed unsafe partial class Geom_Hyperbola : TELVIBEX.Occt.Geom_Conic
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe Geom_Hyperbola(global::Geom_Hyperbola* nativeInstance) : base((global::Geom_Conic*)nativeInstance)
    {
    }

    /// <summary>
    /// Public, so code outside this assembly can reach the native hyperbola pointer.
    /// </summary>
    public global::Geom_Hyperbola* NativeInstance => (global::Geom_Hyperbola*)_NativeInstance;

    public void SetHypr(TELVIBEX.Occt.gp_Hypr H)
    {
        // Reads H.NativeInstance first, so a null H throws before any native call is made.
        Module1.amyp((global::Geom_Hyperbola*)_NativeInstance, H.NativeInstance);
        GC.KeepAlive(this);
    }

    public void SetMajorRadius(double MajorRadius)
    {
        // Each radius has its own setter call; neither setter touches the other radius through
        // this wrapper.
        Module1.amyo((global::Geom_Hyperbola*)_NativeInstance, MajorRadius);
        GC.KeepAlive(this);
    }

    public void SetMinorRadius(double MinorRadius)
    {
        Module1.amyn((global::Geom_Hyperbola*)_NativeInstance, MinorRadius);
        GC.KeepAlive(this);
    }

    public double Focal()
    {
        // Each read queries the native object again; nothing is cached in the wrapper.
        double ret_val = Module1.amyf((global::Geom_Hyperbola*)_NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    public double MajorRadius()
    {
        double ret_val = Module1.amyc((global::Geom_Hyperbola*)_NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    public double MinorRadius()
    {
        double ret_val = Module1.amyb((global::Geom_Hyperbola*)_NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    public double Parameter()
    {
        double ret_val = Module1.amxz((global::Geom_Hyperbola*)_NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    /// <summary>
    /// Public factory that wraps the pointer as given, with no null or type test.
    /// </summary>
    public static Geom_Hyperbola? CreateDowncasted(global::Geom_Hyperbola* instance)
    {
        return new TELVIBEX.Occt.Geom_Hyperbola(instance);
    }
}
