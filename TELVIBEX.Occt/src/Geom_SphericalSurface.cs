/*
 * Wraps a native spherical surface. It forwards radius and sphere updates and reads of area,
 * radius and volume to Module1 functions, with GC.KeepAlive after each call.
 */
namespace TELVIBEX.Occt;

public sealed unsafe partial class Geom_SphericalSurface : TELVIBEX.Occt.Geom_ElementarySurface
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    internal unsafe Geom_SphericalSurface(global::Geom_SphericalSurface* nativeInstance) : base((global::Geom_ElementarySurface*)nativeInstance)
    {
    }

    internal global::Geom_SphericalSurface* NativeInstance => (global::Geom_SphericalSurface*)_NativeInstance;

    public void SetRadius(double R)
    {
        Module1.amwh((global::Geom_SphericalSurface*)_NativeInstance, R);
        GC.KeepAlive(this);
    }

    public void SetSphere(TELVIBEX.Occt.gp_Sphere S)
    {
        // Passes the gp_Sphere wrapper's native pointer, so S must be non-null.
        Module1.amwg((global::Geom_SphericalSurface*)_NativeInstance, S.NativeInstance);
        GC.KeepAlive(this);
    }

    public double Area()
    {
        // Area, Radius and Volume are each fetched from the native side on every call, so they
        // reflect the latest SetRadius or SetSphere.
        double ret_val = Module1.amwe((global::Geom_SphericalSurface*)_NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    public double Radius()
    {
        double ret_val = Module1.amwc((global::Geom_SphericalSurface*)_NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    public double Volume()
    {
        double ret_val = Module1.amwb((global::Geom_SphericalSurface*)_NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    /// <summary>
    /// Internal factory with no null or type test; Geom_ElementarySurface.CreateDowncasted is the
    /// checked route.
    /// </summary>
    internal static Geom_SphericalSurface? CreateDowncasted(global::Geom_SphericalSurface* instance)
    {
        return new TELVIBEX.Occt.Geom_SphericalSurface(instance);
    }
}
