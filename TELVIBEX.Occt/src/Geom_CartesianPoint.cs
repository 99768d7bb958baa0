namespace TELVIBEX.Occt;

/// <summary>
/// This class defines a cartesian  point in 3D space.
/// The coordinates of the cartesian point are set at construction time
/// and cannot be modified through any of its provided methods.
/// 
/// A CartesianPoint is a Point from Geom.
/// </summary>
public sealed partial class Geom_CartesianPoint : Geom_Point
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    internal unsafe Geom_CartesianPoint(global::Geom_CartesianPoint* nativeInstance) : base((global::Geom_Point*)nativeInstance)
    {
    }

    internal unsafe global::Geom_CartesianPoint* NativeInstance => (global::Geom_CartesianPoint*) _NativeInstance;

    // Modifies this point by assigning the three Cartesian coordinates
    // to 'X', 'Y ,'Z'.
    public unsafe void SetCoord(double X, double Y, double Z) {
        Module1.anbi(NativeInstance, X, Y, Z);
        // KeepAlive holds this wrapper until the native call returns, so the native point is not
        // released mid-call. Each setter below ends the same way.
        System.GC.KeepAlive(this);
    }

    // Modifies this point by assigning X to the 'X Coordinate'
    public unsafe void SetX(double X) {
        Module1.anbg(NativeInstance, X);
        System.GC.KeepAlive(this);
    }

    // Modifies this point by assigning Y to the 'Y Coordinate'
    public unsafe void SetY(double Y) {
        Module1.anbf(NativeInstance, Y);
        System.GC.KeepAlive(this);
    }

    // Modifies this point by assigning Z to the 'Z Coordinate'
    public unsafe void SetZ(double Z) {
        Module1.anbe(NativeInstance, Z);
        System.GC.KeepAlive(this);
    }

    /// <summary>
    /// The class is sealed, so no type test is needed before wrapping the pointer.
    /// </summary>
    internal static unsafe Geom_CartesianPoint CreateDowncasted(global::Geom_CartesianPoint* instance)
        => new Geom_CartesianPoint(instance);
}
