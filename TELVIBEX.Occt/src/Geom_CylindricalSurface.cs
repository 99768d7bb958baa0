/*
 * Wraps a native cylindrical surface and forwards cylinder and radius updates and the radius read
 * to Module1, keeping the wrapper alive across each call.
 */
namespace TELVIBEX.Occt;

public sealed unsafe partial class Geom_CylindricalSurface : TELVIBEX.Occt.Geom_ElementarySurface
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    internal unsafe Geom_CylindricalSurface(global::Geom_CylindricalSurface* nativeInstance) : base((global::Geom_ElementarySurface*)nativeInstance)
    {
    }

    internal global::Geom_CylindricalSurface* NativeInstance => (global::Geom_CylindricalSurface*)_NativeInstance;

    /// <summary>
    /// Hands over C.NativeInstance, so the call also depends on the gp_Cylinder wrapper being
    /// non-null.
    /// </summary>
    public void SetCylinder(TELVIBEX.Occt.gp_Cylinder C)
    {
        Module1.anad((global::Geom_CylindricalSurface*)_NativeInstance, C.NativeInstance);
        GC.KeepAlive(this);
    }

    public void SetRadius(double R)
    {
        Module1.anac((global::Geom_CylindricalSurface*)_NativeInstance, R);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Queries the native object on every call; the wrapper keeps no copy of the radius.
    /// </summary>
    public double Radius()
    {
        double ret_val = Module1.amzz((global::Geom_CylindricalSurface*)_NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    /// <summary>
    /// Internal factory that wraps the pointer without a null or type test.
    /// Geom_ElementarySurface.CreateDowncasted is the checked route.
    /// </summary>
    internal static Geom_CylindricalSurface? CreateDowncasted(global::Geom_CylindricalSurface* instance)
    {
        return new TELVIBEX.Occt.Geom_CylindricalSurface(instance);
    }
}
