/*
 * Wraps a native BRepAdaptor_Surface whose pointer lives in the Adaptor3d_Surface base. Both
 * Initialize overloads pass a face's native pointer and a flag to Module1.aknc, and Tolerance
 * returns the double from Module1.akmx.
 */
using System;

namespace TELVIBEX.Occt;
public sealed partial class BRepAdaptor_Surface : Adaptor3d_Surface
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    internal unsafe BRepAdaptor_Surface(global::BRepAdaptor_Surface* nativeInstance) : base((global::Adaptor3d_Surface*)nativeInstance)
    {
    }

    internal unsafe global::BRepAdaptor_Surface* NativeInstance
    {
        get
        {
            return (global::BRepAdaptor_Surface*)_NativeInstance;
        }
    }

    /// <summary>
    /// Same as Initialize(F, true): the one-argument form always passes true as the flag.
    /// </summary>
    public unsafe void Initialize(TopoDS_Face F)
    {
        Module1.aknc((global::BRepAdaptor_Surface*)_NativeInstance, F.NativeInstance, true);
        GC.KeepAlive(this);
    }

    public unsafe void Initialize(TopoDS_Face F, bool Restriction)
    {
        Module1.aknc((global::BRepAdaptor_Surface*)_NativeInstance, F.NativeInstance, Restriction);
        GC.KeepAlive(this);
    }

    public unsafe double Tolerance()
    {
        // GC.KeepAlive after each native call keeps the wrapper from being collected, and
        // finalized, before the call returns.
        double result = Module1.akmx((global::BRepAdaptor_Surface*)_NativeInstance);
        GC.KeepAlive(this);
        return result;
    }

    internal static unsafe BRepAdaptor_Surface CreateDowncasted(global::BRepAdaptor_Surface* instance)
    {
        return new BRepAdaptor_Surface(instance);
    }
}
