/*
 * Wraps a native curve-on-surface projector held as a transient handle. Its two mode properties
 * read and write native fields directly through pointers returned by Module1 accessors, and
 * precision is set through a native call.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace TELVIBEX.Occt;

public sealed class ShapeConstruct_ProjectCurveOnSurface : Standard_Transient
{
    /// <summary>
    /// The pointer is handed to Standard_Transient cast to the base type. Lifetime handling is left
    /// to that base.
    /// </summary>
    public unsafe ShapeConstruct_ProjectCurveOnSurface(global::ShapeConstruct_ProjectCurveOnSurface* nativeInstance)
        : base((global::Standard_Transient*)nativeInstance)
    {
    }

    /// <summary>You should never use this constructor directly. It is public so that a factory function can create handles from
    /// pointers.</summary>
    public unsafe ShapeConstruct_ProjectCurveOnSurface(ref global::ShapeConstruct_ProjectCurveOnSurface nativeInstance)
        : base((global::Standard_Transient*)Unsafe.AsPointer(ref nativeInstance))
    {
    }

    public unsafe global::ShapeConstruct_ProjectCurveOnSurface* NativeInstance => (global::ShapeConstruct_ProjectCurveOnSurface*)_NativeInstance;

    public unsafe bool BuildCurveMode
    {
        [return: MarshalAs(UnmanagedType.U1)]
        get
        {
            // akss returns the address of a one-byte flag. Any nonzero byte reads as true. The
            // setter writes through the same address, so changes apply directly to the native
            // object.
            bool ret = *(byte *)Module1.akss((global::ShapeConstruct_ProjectCurveOnSurface*)_NativeInstance) != 0;
            GC.KeepAlive(this);
            return ret;
        }
        [param: MarshalAs(UnmanagedType.U1)]
        set
        {
            *Module1.akss((global::ShapeConstruct_ProjectCurveOnSurface*)_NativeInstance) = value;
            GC.KeepAlive(this);
        }
    }

    public unsafe int AdjustOverDegenMode
    {
        get
        {
            // aksr returns the address of the native int field. Getter and setter both go through
            // it, so there is no managed copy to keep in sync.
            int ret = *Module1.aksr((global::ShapeConstruct_ProjectCurveOnSurface*)_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }
        set
        {
            *Module1.aksr((global::ShapeConstruct_ProjectCurveOnSurface*)_NativeInstance) = value;
            GC.KeepAlive(this);
        }
    }

    /// <summary>Initializes precision.</summary>
    public unsafe void SetPrecision(double preci)
    {
        Module1.aqcw((global::ShapeConstruct_ProjectCurveOnSurface*)_NativeInstance, preci);
        GC.KeepAlive(this);
    }

    public static unsafe ShapeConstruct_ProjectCurveOnSurface CreateDowncasted(global::ShapeConstruct_ProjectCurveOnSurface* instance)
    {
        // Wraps the pointer as given. No type check or conversion is made.
        return new ShapeConstruct_ProjectCurveOnSurface(instance);
    }

}
