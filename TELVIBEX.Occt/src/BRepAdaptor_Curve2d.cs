/*
 * Wraps a native BRepAdaptor_Curve2d whose pointer lives in the Geom2dAdaptor_Curve base.
 * Initialize hands the native pointers of an edge and a face to Module1.akng. CreateDowncasted
 * only builds a new wrapper around a given pointer.
 */
using System;

namespace TELVIBEX.Occt;
public sealed partial class BRepAdaptor_Curve2d : Geom2dAdaptor_Curve
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe BRepAdaptor_Curve2d(global::BRepAdaptor_Curve2d* nativeInstance) : base((global::Geom2dAdaptor_Curve*)nativeInstance)
    {
    }

    public unsafe global::BRepAdaptor_Curve2d* NativeInstance
    {
        get
        {
            return (global::BRepAdaptor_Curve2d*)_NativeInstance;
        }
    }

    public unsafe void Initialize(TopoDS_Edge E, TopoDS_Face F)
    {
        Module1.akng((global::BRepAdaptor_Curve2d*)_NativeInstance, E.NativeInstance, F.NativeInstance);
        GC.KeepAlive(this);
    }

    public static unsafe BRepAdaptor_Curve2d CreateDowncasted(global::BRepAdaptor_Curve2d* instance)
    {
        return new BRepAdaptor_Curve2d(instance);
    }
}
