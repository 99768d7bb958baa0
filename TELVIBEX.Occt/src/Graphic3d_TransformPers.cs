/*
 * Wraps a native Graphic3d_TransformPers and answers questions about its persistence mode. Mode
 * and Flags both read the int at byte offset 8 of the native object. The instance Is predicates
 * mask that value, and their static twins apply the same masks to a mode passed in, so both give
 * the same answer for the same mode. Changes to mode, corner and offset go through Module1
 * functions, and CreateDowncasted picks the managed class for a raw pointer.
 */
namespace TELVIBEX.Occt;
using System;
using static Module1;
    
public partial class Graphic3d_TransformPers : Standard_Transient
{
    /// <summary>
    /// Lets subclasses construct an instance without a native pointer.
    /// </summary>
    protected Graphic3d_TransformPers() { }

    internal unsafe Graphic3d_TransformPers(global::Graphic3d_TransformPers* nativeInstance) : base(
        (global::Standard_Transient*)nativeInstance)
    {
    }

    internal unsafe Graphic3d_TransformPers(global::Graphic3d_TransformPers* nativeInstance, bool is_owner_) : base(
        (global::Standard_Transient*)nativeInstance)
    {
    }

    internal unsafe global::Graphic3d_TransformPers* NativeInstance => (global::Graphic3d_TransformPers*)_NativeInstance;
        
    public bool IsZoomOrRotate()
    {
        bool ret_val;
        // Any bit shared with ZoomRotatePers makes the result true; a mode that shares none gives
        // false.
        ret_val = (this.Mode() & (Graphic3d_TransModeFlags.ZoomRotatePers)) != 0;
        GC.KeepAlive(this);
        return ret_val;
    }

    public static bool IsZoomOrRotate(Graphic3d_TransModeFlags theMode)
    {
        bool ret_val;
        ret_val = (theMode & (Graphic3d_TransModeFlags.ZoomRotatePers)) != 0;
        return ret_val;
    }

    public bool IsTrihedronOr2d()
    {
        bool ret_val;
        // True if either the TriedronPers bit or the TMF_2d bit is set.
        ret_val = (this.Mode() & (Graphic3d_TransModeFlags.TriedronPers | Graphic3d_TransModeFlags.TMF_2d)) != 0;
        GC.KeepAlive(this);
        return ret_val;
    }

    public static bool IsTrihedronOr2d(Graphic3d_TransModeFlags theMode)
    {
        bool ret_val;
        ret_val = (theMode & (Graphic3d_TransModeFlags.TriedronPers | Graphic3d_TransModeFlags.TMF_2d)) !=
                  0;
        return ret_val;
    }

    public bool IsOrthoPers()
    {
        var ret_val = (this.Mode() & (Graphic3d_TransModeFlags.OrthoPers)) != 0;
        GC.KeepAlive(this);
        return ret_val;
    }

    public static bool IsOrthoPers(Graphic3d_TransModeFlags theMode)
    {
        var ret_val = (theMode & (Graphic3d_TransModeFlags.OrthoPers)) != 0;
        return ret_val;
    }

    public bool IsAxial()
    {
        var ret_val = (this.Mode() & (Graphic3d_TransModeFlags.AxialScalePers)) != 0;
        GC.KeepAlive(this);
        return ret_val;
    }

    public static bool IsAxial(Graphic3d_TransModeFlags theMode)
    {
        var ret_val = (theMode & (Graphic3d_TransModeFlags.AxialScalePers)) != 0;
        return ret_val;
    }

    public unsafe Graphic3d_TransModeFlags Mode()
    {
        Graphic3d_TransModeFlags ret_val;
        // Reads native memory directly instead of calling a Module1 function, so it relies on the
        // native object's layout; Flags returns the identical value.
        ret_val =
            (Graphic3d_TransModeFlags)((int*)((nint)_NativeInstance + 8))[0];
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe Graphic3d_TransModeFlags Flags()
    {
        Graphic3d_TransModeFlags ret_val;
        ret_val =
            (Graphic3d_TransModeFlags)((int*)((nint)_NativeInstance + 8))[0];
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe void SetPersistence(Graphic3d_TransModeFlags theMode, Aspect_TypeOfTriedronPosition theCorner,
        Graphic3d_Vec2i theOffset)
    {
        // Enums are cast by numeric value, so the managed Graphic3d_TransModeFlags and
        // Aspect_TypeOfTriedronPosition must be numbered like their native counterparts.
        aons((global::Graphic3d_TransformPers*)_NativeInstance, (global::Graphic3d_TransModeFlags)theMode,
            (global::Aspect_TypeOfTriedronPosition)theCorner, theOffset.NativeInstance);
        GC.KeepAlive(this);
    }

    public unsafe Aspect_TypeOfTriedronPosition Corner2d()
    {
        var ret_val = (Aspect_TypeOfTriedronPosition)aonn((global::Graphic3d_TransformPers*)_NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe void SetCorner2d(Aspect_TypeOfTriedronPosition thePos)
    {
        aonm((global::Graphic3d_TransformPers*)_NativeInstance, (global::Aspect_TypeOfTriedronPosition)thePos);
        GC.KeepAlive(this);
    }

    public unsafe void SetOffset2d(Graphic3d_Vec2i theOffset)
    {
        // Reading NativeInstance from a null offset throws NullReferenceException before the
        // native call is made.
        aonk((global::Graphic3d_TransformPers*)_NativeInstance, theOffset.NativeInstance);
        GC.KeepAlive(this);
    }

    internal static unsafe Graphic3d_TransformPers CreateDowncasted(global::Graphic3d_TransformPers* instance)
    {
        if (instance == null) return null;
        // Only one subtype is checked. When ajbs returns true for the pointer and the result of
        // aonj, the pointer becomes a Graphic3d_TransformPersScaledAbove wrapper; other non-null
        // pointers get the base wrapper, and null gives null.
        if (ajbs((global::Standard_Transient*)instance, aonj()))
        {
            return new Graphic3d_TransformPersScaledAbove((global::Graphic3d_TransformPersScaledAbove*)instance);
        }

        return new Graphic3d_TransformPers(instance);
    }
}
