/*
 * Wraps a native conical surface. It forwards the cone, radius and semi-angle setters and the
 * reference-radius and semi-angle reads to Module1 functions, using the pointer held by the
 * Geom_ElementarySurface base.
 */
namespace TELVIBEX.Occt;

public sealed unsafe partial class Geom_ConicalSurface : TELVIBEX.Occt.Geom_ElementarySurface
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    internal unsafe Geom_ConicalSurface(global::Geom_ConicalSurface* nativeInstance) : base((global::Geom_ElementarySurface*)nativeInstance)
    {
    }

    internal global::Geom_ConicalSurface* NativeInstance => (global::Geom_ConicalSurface*)_NativeInstance;

    /// <summary>
    /// Passes the gp_Cone wrapper's own native pointer, so C must be non-null and still hold its
    /// instance during the call.
    /// </summary>
    public void SetCone(TELVIBEX.Occt.gp_Cone C)
    {
        Module1.anam((global::Geom_ConicalSurface*)_NativeInstance, C.NativeInstance);
        GC.KeepAlive(this);
    }

    public void SetRadius(double R)
    {
        Module1.anal((global::Geom_ConicalSurface*)_NativeInstance, R);
        GC.KeepAlive(this);
    }

    public void SetSemiAngle(double Ang)
    {
        Module1.anak((global::Geom_ConicalSurface*)_NativeInstance, Ang);
        GC.KeepAlive(this);
    }

    public double RefRadius()
    {
        // Each read stores the native result before GC.KeepAlive, so the wrapper stays reachable
        // until the value has come back.
        double ret_val = Module1.anag((global::Geom_ConicalSurface*)_NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    public double SemiAngle()
    {
        double ret_val = Module1.anaf((global::Geom_ConicalSurface*)_NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    /// <summary>
    /// Wraps the pointer as given, with no null or type test.
    /// Geom_ElementarySurface.CreateDowncasted performs the type check.
    /// </summary>
    internal static Geom_ConicalSurface? CreateDowncasted(global::Geom_ConicalSurface* instance)
    {
        return new TELVIBEX.Occt.Geom_ConicalSurface(instance);
    }
}
