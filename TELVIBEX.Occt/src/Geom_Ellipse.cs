/*
 * Wraps a native ellipse and forwards the ellipse, major-radius and minor-radius setters to
 * Module1. It also forwards four reads, each through its own entry point, with GC.KeepAlive
 * keeping the wrapper reachable across every call.
 */
namespace TELVIBEX.Occt;

public sealed unsafe partial class Geom_Ellipse : TELVIBEX.Occt.Geom_Conic
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    internal unsafe Geom_Ellipse(global::Geom_Ellipse* nativeInstance) : base((global::Geom_Conic*)nativeInstance)
    {
    }

    internal global::Geom_Ellipse* NativeInstance => (global::Geom_Ellipse*)_NativeInstance;

    /// <summary>
    /// Passes E's native pointer, so E must be a live, non-null gp_Elips wrapper.
    /// </summary>
    public void SetElips(TELVIBEX.Occt.gp_Elips E)
    {
        Module1.amzd((global::Geom_Ellipse*)_NativeInstance, E.NativeInstance);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Major and minor radii are sent in separate native calls; no single method here changes both
    /// at once.
    /// </summary>
    public void SetMajorRadius(double MajorRadius)
    {
        Module1.amzc((global::Geom_Ellipse*)_NativeInstance, MajorRadius);
        GC.KeepAlive(this);
    }

    public void SetMinorRadius(double MinorRadius)
    {
        Module1.amzb((global::Geom_Ellipse*)_NativeInstance, MinorRadius);
        GC.KeepAlive(this);
    }

    public double Focal()
    {
        // Focal, MajorRadius, MinorRadius and Parameter are each a fresh native read with nothing
        // cached, so they reflect the native state at the moment of the call.
        double ret_val = Module1.amyx((global::Geom_Ellipse*)_NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    public double MajorRadius()
    {
        double ret_val = Module1.amyu((global::Geom_Ellipse*)_NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    public double MinorRadius()
    {
        double ret_val = Module1.amyt((global::Geom_Ellipse*)_NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    public double Parameter()
    {
        double ret_val = Module1.amys((global::Geom_Ellipse*)_NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    /// <summary>
    /// Internal factory with no null or type test; Geom_Conic.CreateDowncasted is the checked
    /// route.
    /// </summary>
    internal static Geom_Ellipse? CreateDowncasted(global::Geom_Ellipse* instance)
    {
        return new TELVIBEX.Occt.Geom_Ellipse(instance);
    }
}
