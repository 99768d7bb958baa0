/*
 * Wraps a native line curve; SetLin is its only own operation and forwards a gp_Lin's native
 * pointer to Module1.amxx.
 */
namespace TELVIBEX.Occt;

public sealed unsafe partial class Geom_Line : TELVIBEX.Occt.Geom_Curve
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    internal unsafe Geom_Line(global::Geom_Line* nativeInstance) : base((global::Geom_Curve*)nativeInstance)
    {
    }

    internal global::Geom_Line* NativeInstance => (global::Geom_Line*)_NativeInstance;

    public void SetLin(TELVIBEX.Occt.gp_Lin L)
    {
        Module1.amxx((global::Geom_Line*)_NativeInstance, L.NativeInstance);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Wraps the pointer as given, with no null or type test.
    /// </summary>
    internal static Geom_Line? CreateDowncasted(global::Geom_Line* instance)
    {
        return new TELVIBEX.Occt.Geom_Line(instance);
    }
}
