/*
 * Wraps a native circle curve and forwards the circle and radius setters and the radius read to
 * Module1 functions. Each call is followed by GC.KeepAlive, so the wrapper stays reachable until
 * the native call has returned.
 */
namespace TELVIBEX.Occt;

public sealed unsafe partial class Geom_Circle : TELVIBEX.Occt.Geom_Conic
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    internal unsafe Geom_Circle(global::Geom_Circle* nativeInstance) : base((global::Geom_Conic*)nativeInstance)
    {
    }

    /// <summary>
    /// Recasts the pointer that the base chain stored as a conic. The cast is valid because the
    /// constructor received it as a circle.
    /// </summary>
    internal global::Geom_Circle* NativeInstance => (global::Geom_Circle*)_NativeInstance;

    public void SetCirc(TELVIBEX.Occt.gp_Circ C)
    {
        Module1.anaw((global::Geom_Circle*)_NativeInstance, C.NativeInstance);
        GC.KeepAlive(this);
    }

    public void SetRadius(double R)
    {
        Module1.anav((global::Geom_Circle*)_NativeInstance, R);
        GC.KeepAlive(this);
    }

    public double Radius()
    {
        double ret_val = Module1.anat((global::Geom_Circle*)_NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    /// <summary>
    /// Does no null or type test; Geom_Conic.CreateDowncasted does the type test before it gets
    /// here.
    /// </summary>
    internal static Geom_Circle? CreateDowncasted(global::Geom_Circle* instance)
    {
        return new TELVIBEX.Occt.Geom_Circle(instance);
    }
}
