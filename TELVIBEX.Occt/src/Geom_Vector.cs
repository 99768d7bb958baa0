/*
 * Base wrapper for native vectors that reads X, Y and Z and reverses the vector through Module1.
 * CreateDowncasted picks Geom_Direction or Geom_VectorWithMagnitude for a native pointer and
 * otherwise falls back to a plain Geom_Vector.
 */
namespace TELVIBEX.Occt;

public unsafe partial class Geom_Vector : TELVIBEX.Occt.Geom_Geometry
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe Geom_Vector(global::Geom_Vector* nativeInstance) : base((global::Geom_Geometry*)nativeInstance)
    {
    }

    /// <summary>
    /// Always throws after the uninitialized base call, so a Geom_Vector exists only around a
    /// native pointer.
    /// </summary>
    public Geom_Vector() : base(NativeInitTag.InitMode.Uninitialized)
    {
        throw new NotImplementedException("Native class is abstract");
    }

    public global::Geom_Vector* NativeInstance => (global::Geom_Vector*)_NativeInstance;

    /// <summary>
    /// Returns nothing, so the effect lives in the native object, and every wrapper sharing that
    /// pointer sees it.
    /// </summary>
    public void Reverse()
    {
        Module1.amzy((global::Geom_Vector*)_NativeInstance);
        GC.KeepAlive(this);
    }

    public double X()
    {
        // Each coordinate is a separate native call. A Geom_Direction changed through SetCoord or
        // SetX reports its new values through these same reads.
        double ret_val = Module1.amzt((global::Geom_Vector*)_NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    public double Y()
    {
        double ret_val = Module1.amzs((global::Geom_Vector*)_NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    public double Z()
    {
        double ret_val = Module1.amzr((global::Geom_Vector*)_NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    public static Geom_Vector? CreateDowncasted(global::Geom_Vector* instance)
    {
        // Null gives null; any other pointer gets a wrapper, at least a plain Geom_Vector.
        if (instance == null) return null;
        // Geom_Direction is checked first, so if both checks could succeed, the Direction wrapper
        // is the one built.
        if (Module1.ajbs((global::Standard_Transient*)instance, Module1.amzn() /* Geom_Direction */)) return new TELVIBEX.Occt.Geom_Direction((global::Geom_Direction*)instance);
        if (Module1.ajbs((global::Standard_Transient*)instance, Module1.amzm() /* Geom_VectorWithMagnitude */)) return new TELVIBEX.Occt.Geom_VectorWithMagnitude((global::Geom_VectorWithMagnitude*)instance);
        return new Geom_Vector(instance);
    }
}
