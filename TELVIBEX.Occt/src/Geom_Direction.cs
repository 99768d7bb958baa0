/*
 * Wraps a native direction and forwards coordinate updates to Module1. Reads of X, Y and Z come
 * from the Geom_Vector base, so values set here are read back through those inherited methods.
 */
namespace TELVIBEX.Occt;

public sealed unsafe partial class Geom_Direction : TELVIBEX.Occt.Geom_Vector
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe Geom_Direction(global::Geom_Direction* nativeInstance) : base((global::Geom_Vector*)nativeInstance)
    {
    }

    public global::Geom_Direction* NativeInstance => (global::Geom_Direction*)_NativeInstance;

    /// <summary>
    /// Sends all three coordinates in one native call, while SetX, SetY and SetZ each change a
    /// single coordinate.
    /// </summary>
    public void SetCoord(double X, double Y, double Z)
    {
        Module1.amzk((global::Geom_Direction*)_NativeInstance, X, Y, Z);
        GC.KeepAlive(this);
    }

    public void SetX(double X)
    {
        Module1.amzi((global::Geom_Direction*)_NativeInstance, X);
        GC.KeepAlive(this);
    }

    public void SetY(double Y)
    {
        Module1.amzh((global::Geom_Direction*)_NativeInstance, Y);
        GC.KeepAlive(this);
    }

    public void SetZ(double Z)
    {
        Module1.amzg((global::Geom_Direction*)_NativeInstance, Z);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Public factory with no null or type test; the pointer is wrapped as given.
    /// </summary>
    public static Geom_Direction? CreateDowncasted(global::Geom_Direction* instance)
    {
        return new TELVIBEX.Occt.Geom_Direction(instance);
    }
}
