namespace TELVIBEX.Occt;

public sealed unsafe partial class Geom_OffsetCurve : TELVIBEX.Occt.Geom_Curve
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe Geom_OffsetCurve(global::Geom_OffsetCurve* nativeInstance) : base((global::Geom_Curve*)nativeInstance)
    {
    }

    public global::Geom_OffsetCurve* NativeInstance => (global::Geom_OffsetCurve*)_NativeInstance;

    /// <summary>
    /// modified the value of the offset
    /// </summary>
    public void SetOffsetValue(double D)
    {
        Module1.amxo((global::Geom_OffsetCurve*)_NativeInstance, D);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// returns the value of the offset
    /// </summary>
    public double Offset()
    {
        double ret_val = Module1.amxl((global::Geom_OffsetCurve*)_NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    /// <summary>
    /// The native enum value is cast numerically, so the managed GeomAbs_Shape must keep the same
    /// values.
    /// </summary>
    public TELVIBEX.Occt.GeomAbs_Shape GetBasisCurveContinuity()
    {
        global::GeomAbs_Shape ret_val = Module1.amxk((global::Geom_OffsetCurve*)_NativeInstance);
        GC.KeepAlive(this);
        return (TELVIBEX.Occt.GeomAbs_Shape)ret_val;
    }

    public static Geom_OffsetCurve? CreateDowncasted(global::Geom_OffsetCurve* instance)
    {
        return new TELVIBEX.Occt.Geom_OffsetCurve(instance);
    }
}
