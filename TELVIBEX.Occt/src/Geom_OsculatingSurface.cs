/*
 * Wraps a native osculating-surface object directly on Standard_Transient, with no geometry base
 * in between. Its only own operation is reading a tolerance through Module1.amxg.
 */
namespace TELVIBEX.Occt;

public sealed unsafe class Geom_OsculatingSurface : TELVIBEX.Occt.Standard_Transient
{
    public Geom_OsculatingSurface(global::Geom_OsculatingSurface* nativeInstance)
        : base((global::Standard_Transient*)nativeInstance)
    {
    }

    public global::Geom_OsculatingSurface* NativeInstance => (global::Geom_OsculatingSurface*)_NativeInstance;

    public double Tolerance()
    {
        double ret_val = Module1.amxg((global::Geom_OsculatingSurface*)_NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    /// <summary>
    /// Public factory that wraps the pointer as given.
    /// </summary>
    public static Geom_OsculatingSurface? CreateDowncasted(global::Geom_OsculatingSurface* instance)
    {
        return new TELVIBEX.Occt.Geom_OsculatingSurface(instance);
    }
}
