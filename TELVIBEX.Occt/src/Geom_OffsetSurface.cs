namespace TELVIBEX.Occt;

public sealed unsafe partial class Geom_OffsetSurface : TELVIBEX.Occt.Geom_Surface
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe Geom_OffsetSurface(global::Geom_OffsetSurface* nativeInstance) : base((global::Geom_Surface*)nativeInstance)
    {
    }

    public global::Geom_OffsetSurface* NativeInstance => (global::Geom_OffsetSurface*)_NativeInstance;

    /// <summary>
    /// modified the value of the offset
    /// </summary>
    public void SetOffsetValue(double D)
    {
        Module1.amxb((global::Geom_OffsetSurface*)_NativeInstance, D);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// returns the value of the offset
    /// </summary>
    public double Offset()
    {
        double ret_val = *(double*)((nint)_NativeInstance + 16);
        GC.KeepAlive(this);
        return ret_val;
    }

    /// <summary>
    /// The int is read directly from byte 28 of the native object and cast numerically to
    /// GeomAbs_Shape.
    /// </summary>
    public TELVIBEX.Occt.GeomAbs_Shape GetBasisSurfContinuity()
    {
        int ret_val = *(int*)((nint)_NativeInstance + 28);
        GC.KeepAlive(this);
        return (TELVIBEX.Occt.GeomAbs_Shape)ret_val;
    }

    public static Geom_OffsetSurface? CreateDowncasted(global::Geom_OffsetSurface* instance)
    {
        return new TELVIBEX.Occt.Geom_OffsetSurface(instance);
    }
}
