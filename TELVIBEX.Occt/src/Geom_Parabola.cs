/*
 * Wraps a native parabola. The focal value can be set alone or through a whole gp_Parab, and focal
 * and parameter reads go to Module1 with the wrapper kept alive.
 */
namespace TELVIBEX.Occt;

public sealed unsafe partial class Geom_Parabola : TELVIBEX.Occt.Geom_Conic
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe Geom_Parabola(global::Geom_Parabola* nativeInstance) : base((global::Geom_Conic*)nativeInstance)
    {
    }

    public global::Geom_Parabola* NativeInstance => (global::Geom_Parabola*)_NativeInstance;

    /// <summary>
    /// Sends a single value, while SetParab passes the native pointer of an entire gp_Parab.
    /// </summary>
    public void SetFocal(double Focal)
    {
        Module1.amww((global::Geom_Parabola*)_NativeInstance, Focal);
        GC.KeepAlive(this);
    }

    public void SetParab(TELVIBEX.Occt.gp_Parab Prb)
    {
        Module1.amwv((global::Geom_Parabola*)_NativeInstance, Prb.NativeInstance);
        GC.KeepAlive(this);
    }

    public double Focal()
    {
        double ret_val = Module1.amwr((global::Geom_Parabola*)_NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    public double Parameter()
    {
        // Read on every call through its own entry point, separate from Focal; nothing is stored
        // in the wrapper.
        double ret_val = Module1.amwq((global::Geom_Parabola*)_NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    public static Geom_Parabola? CreateDowncasted(global::Geom_Parabola* instance)
    {
        return new TELVIBEX.Occt.Geom_Parabola(instance);
    }
}
