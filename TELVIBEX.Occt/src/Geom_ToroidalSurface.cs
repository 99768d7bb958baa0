/*
 * Wraps a native toroidal surface. It forwards radius and torus setters, reads of area, radii and
 * volume, and a coefficients call to Module1, keeping the wrapper alive across each call.
 */
namespace TELVIBEX.Occt;

public sealed unsafe partial class Geom_ToroidalSurface : TELVIBEX.Occt.Geom_ElementarySurface
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    internal unsafe Geom_ToroidalSurface(global::Geom_ToroidalSurface* nativeInstance) : base((global::Geom_ElementarySurface*)nativeInstance)
    {
    }

    internal global::Geom_ToroidalSurface* NativeInstance => (global::Geom_ToroidalSurface*)_NativeInstance;

    public void SetMajorRadius(double MajorRadius)
    {
        // Major and minor radii go through separate calls, unlike SetTorus, which passes a whole
        // gp_Torus at once.
        Module1.amvk((global::Geom_ToroidalSurface*)_NativeInstance, MajorRadius);
        GC.KeepAlive(this);
    }

    public void SetMinorRadius(double MinorRadius)
    {
        Module1.amvj((global::Geom_ToroidalSurface*)_NativeInstance, MinorRadius);
        GC.KeepAlive(this);
    }

    public void SetTorus(TELVIBEX.Occt.gp_Torus T)
    {
        // Reads T.NativeInstance, so a null T throws before the native call.
        Module1.amvi((global::Geom_ToroidalSurface*)_NativeInstance, T.NativeInstance);
        GC.KeepAlive(this);
    }

    public double Area()
    {
        // Area and Volume are fetched from the native side on each call and track the latest
        // radius or torus change.
        double ret_val = Module1.amvg((global::Geom_ToroidalSurface*)_NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    /// <summary>
    /// Returns void, so whatever the native call produces can reach the caller only through Coef's
    /// native array, which must be non-null.
    /// </summary>
    public void Coefficients(TELVIBEX.Occt.TColStd_Array1OfReal Coef)
    {
        Module1.amvf((global::Geom_ToroidalSurface*)_NativeInstance, Coef.NativeInstance);
        GC.KeepAlive(this);
    }

    public double MajorRadius()
    {
        // Each radius read is a separate native query with no caching in the wrapper.
        double ret_val = Module1.amve((global::Geom_ToroidalSurface*)_NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    public double MinorRadius()
    {
        double ret_val = Module1.amvd((global::Geom_ToroidalSurface*)_NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    public double Volume()
    {
        double ret_val = Module1.amvc((global::Geom_ToroidalSurface*)_NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    /// <summary>
    /// Internal factory without a null or type test; Geom_ElementarySurface.CreateDowncasted is the
    /// checked route.
    /// </summary>
    internal static Geom_ToroidalSurface? CreateDowncasted(global::Geom_ToroidalSurface* instance)
    {
        return new TELVIBEX.Occt.Geom_ToroidalSurface(instance);
    }
}
