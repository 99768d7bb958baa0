/*
 * Wraps a native BRepAdaptor_CompCurve whose pointer is stored in the Adaptor3d_Curve base, and
 * NativeInstance casts it back to the derived type. Both Initialize overloads pass a wire's native
 * pointer to Module1.aknk. GC.KeepAlive then keeps the wrapper from being collected before that
 * call returns.
 */
using System;

namespace TELVIBEX.Occt;
public sealed partial class BRepAdaptor_CompCurve : Adaptor3d_Curve
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    internal unsafe BRepAdaptor_CompCurve(global::BRepAdaptor_CompCurve* nativeInstance) : base((global::Adaptor3d_Curve*)nativeInstance)
    {
    }

    internal unsafe global::BRepAdaptor_CompCurve* NativeInstance
    {
        get
        {
            return (global::BRepAdaptor_CompCurve*)_NativeInstance;
        }
    }

    public unsafe void Initialize(TopoDS_Wire W, bool KnotByCurvilinearAbcissa, double First, double Last, double Tol)
    {
        Module1.aknk((global::BRepAdaptor_CompCurve*)_NativeInstance, W.NativeInstance, KnotByCurvilinearAbcissa, First, Last, Tol);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Shorter overload: gives Module1.aknk only the wire and the knot flag, without First, Last
    /// and Tol.
    /// </summary>
    public unsafe void Initialize(TopoDS_Wire W, bool KnotByCurvilinearAbcissa)
    {
        Module1.aknk((global::BRepAdaptor_CompCurve*)_NativeInstance, W.NativeInstance, KnotByCurvilinearAbcissa);
        GC.KeepAlive(this);
    }

    internal static unsafe BRepAdaptor_CompCurve CreateDowncasted(global::BRepAdaptor_CompCurve* instance)
    {
        return new BRepAdaptor_CompCurve(instance);
    }
}
