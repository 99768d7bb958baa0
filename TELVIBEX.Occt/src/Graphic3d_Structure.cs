/*
 * Wraps a native displayable structure so managed code can set its priority, visibility, Z-layer,
 * zoom limits and highlight state, connect it to other structures and query ancestors and
 * descendants. Most members forward the raw pointer to a native function and then call
 * GC.KeepAlive, so the wrapper cannot be finalized while the call still uses its pointer. The
 * owner pointer and the two visual fields are instead read and written directly at byte offsets
 * 80, 84 and 88, which must match the native layout. CreateDowncasted turns a native pointer back
 * into the most specific known wrapper.
 */
using System;
using System.Runtime.InteropServices;
using static global::Module1;

namespace TELVIBEX.Occt;

/// <summary>
/// Wrapper over a native displayable structure. A few fields are read and written at fixed offsets;
/// everything else goes through native calls.
/// </summary>
public partial class Graphic3d_Structure : Standard_Transient
{
    /// <summary>
    /// The base class receives the pointer, and the members below read it back through
    /// _NativeInstance.
    /// </summary>
    internal unsafe Graphic3d_Structure(global::Graphic3d_Structure* nativeInstance) : base((global::Standard_Transient*) nativeInstance)
    {
    }

    /// <summary>
    /// Typed view of the same pointer, cast back from the base field; it is internal, so callers
    /// outside the assembly cannot reach the native structure through it.
    /// </summary>
    internal unsafe global::Graphic3d_Structure* NativeInstance => (global::Graphic3d_Structure*) _NativeInstance;

    public unsafe void SetDisplayPriority(int thePriority)
    {
        // The int is cast straight to the native priority enum, with the same effect as the enum
        // overload. No range is checked here.
        Structure_SetDisplayPriority((global::Graphic3d_Structure*) _NativeInstance, (global::Graphic3d_DisplayPriority) thePriority);
        // Placed after the native call so the wrapper cannot be finalized while native code still
        // uses its pointer.
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Enum overload; casting between the managed and native enums keeps the underlying integer.
    /// </summary>
    public unsafe void SetDisplayPriority(Graphic3d_DisplayPriority thePriority)
    {
        Structure_SetDisplayPriority((global::Graphic3d_Structure*) _NativeInstance, (global::Graphic3d_DisplayPriority) thePriority);
        GC.KeepAlive(this);
    }

    public unsafe void ResetDisplayPriority()
    {
        Structure_ResetDisplayPriority((global::Graphic3d_Structure*) _NativeInstance);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Both wrappers' pointers are read before the native call, so a null thePtr throws
    /// NullReferenceException and nothing is removed.
    /// </summary>
    public unsafe void Remove(Graphic3d_Structure thePtr, Graphic3d_TypeOfConnection theType)
    {
        Structure_Remove((global::Graphic3d_Structure*) _NativeInstance, (global::Graphic3d_Structure*) thePtr._NativeInstance, (global::Graphic3d_TypeOfConnection) theType);
        GC.KeepAlive(this);
    }

    public unsafe void Remove()
    {
        // Parameterless form. The two-argument overload removes one connection of the given type.
        Structure_Remove((global::Graphic3d_Structure*) _NativeInstance);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// IsInfinite reads this state back through its own native call rather than from a field here.
    /// </summary>
    public unsafe void SetInfiniteState([MarshalAs(UnmanagedType.U1)] bool theToSet)
    {
        Structure_SetInfiniteState((global::Graphic3d_Structure*) _NativeInstance, theToSet);
        GC.KeepAlive(this);
    }

    public unsafe void SetZLayer(int theLayerId)
    {
        Structure_SetZLayer((global::Graphic3d_Structure*) _NativeInstance, theLayerId);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// IsVisible queries the native side, so this setter and that getter share no managed state.
    /// </summary>
    public unsafe void SetVisible([MarshalAs(UnmanagedType.U1)] bool AValue)
    {
        Structure_SetVisible((global::Graphic3d_Structure*) _NativeInstance, AValue);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Both limits are passed through unchanged; no ordering between LimitInf and LimitSup is
    /// checked here.
    /// </summary>
    public unsafe void SetZoomLimit(double LimitInf, double LimitSup)
    {
        Structure_SetZoomLimit((global::Graphic3d_Structure*) _NativeInstance, LimitInf, LimitSup);
        GC.KeepAlive(this);
    }

    public unsafe void SetIsForHighlight([MarshalAs(UnmanagedType.U1)] bool isForHighlight)
    {
        Structure_SetIsForHighlight((global::Graphic3d_Structure*) _NativeInstance, isForHighlight);
        GC.KeepAlive(this);
    }

    public unsafe void UnHighlight()
    {
        Structure_UnHighlight((global::Graphic3d_Structure*) _NativeInstance);
        GC.KeepAlive(this);
    }

    public unsafe void ReCompute()
    {
        Structure_ReCompute((global::Graphic3d_Structure*) _NativeInstance);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDeleted()
    {
        // True when the int at byte offset 12 is zero.
        var _ret = ((int*) _NativeInstance)[3] == 0;
        GC.KeepAlive(this);
        return (byte) (_ret ? 1 : 0) != 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsEmpty()
    {
        var _ret = Structure_IsEmpty((global::Graphic3d_Structure*) _NativeInstance);
        GC.KeepAlive(this);
        return _ret;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsInfinite()
    {
        var _ret = Structure_IsInfinite((global::Graphic3d_Structure*) _NativeInstance);
        GC.KeepAlive(this);
        return _ret;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsTransformed()
    {
        var _ret = Structure_IsTransformed((global::Graphic3d_Structure*) _NativeInstance);
        GC.KeepAlive(this);
        return _ret;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsVisible()
    {
        var _ret = Structure_IsVisible((global::Graphic3d_Structure*) _NativeInstance);
        GC.KeepAlive(this);
        return _ret;
    }

    public unsafe Graphic3d_TypeOfStructure Visual()
    {
        // Int at byte offset 84. ComputeVisual reads the next slot at offset 88, which
        // SetComputeVisual writes.
        var _ret = ((int*) _NativeInstance)[21];
        GC.KeepAlive(this);
        return (Graphic3d_TypeOfStructure) _ret;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public static unsafe bool AcceptConnection(Graphic3d_Structure theStructure1, Graphic3d_Structure theStructure2, Graphic3d_TypeOfConnection theType)
    {
        // Static, so both arguments must be non-null wrappers. A null one throws
        // NullReferenceException when its pointer is read.
        global::Graphic3d_Structure* native2 = (global::Graphic3d_Structure*) theStructure2._NativeInstance;
        // theStructure2's pointer is read first, so when both arguments are null the exception
        // comes from theStructure2 and the native call never runs.
        var _ret = Structure_AcceptConnection((global::Graphic3d_Structure*) theStructure1._NativeInstance, native2, (global::Graphic3d_TypeOfConnection) theType);
        return _ret;
    }

    /// <summary>
    /// SG is passed by its native pointer, so a null map throws NullReferenceException before the
    /// native call; Descendants works the same way.
    /// </summary>
    public unsafe void Ancestors(Graphic3d_MapOfStructure SG)
    {
        Structure_Ancestors((global::Graphic3d_Structure*) _NativeInstance, SG.NativeInstance);
        GC.KeepAlive(this);
    }

    public unsafe void Connect(Graphic3d_Structure theStructure, Graphic3d_TypeOfConnection theType)
    {
        // Same as the three-argument overload with theWithCheck set to false.
        Structure_Connect((global::Graphic3d_Structure*) _NativeInstance, (global::Graphic3d_Structure*) theStructure._NativeInstance, (global::Graphic3d_TypeOfConnection) theType, false);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Same native call as the two-argument overload; only this overload lets the caller pass true
    /// for theWithCheck.
    /// </summary>
    public unsafe void Connect(Graphic3d_Structure theStructure, Graphic3d_TypeOfConnection theType, [MarshalAs(UnmanagedType.U1)] bool theWithCheck)
    {
        Structure_Connect((global::Graphic3d_Structure*) _NativeInstance, (global::Graphic3d_Structure*) theStructure._NativeInstance, (global::Graphic3d_TypeOfConnection) theType, theWithCheck);
        GC.KeepAlive(this);
    }

    public unsafe void Descendants(Graphic3d_MapOfStructure SG)
    {
        Structure_Descendants((global::Graphic3d_Structure*) _NativeInstance, SG.NativeInstance);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// A null theStructure throws NullReferenceException when its pointer is read, before any
    /// native disconnect.
    /// </summary>
    public unsafe void Disconnect(Graphic3d_Structure theStructure)
    {
        Structure_Disconnect((global::Graphic3d_Structure*) _NativeInstance, (global::Graphic3d_Structure*) theStructure._NativeInstance);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Unlike RemoveAll, the connection type here is chosen by the caller.
    /// </summary>
    public unsafe void DisconnectAll(Graphic3d_TypeOfConnection AType)
    {
        Structure_DisconnectAll((global::Graphic3d_Structure*) _NativeInstance, (global::Graphic3d_TypeOfConnection) AType);
        GC.KeepAlive(this);
    }

    public unsafe void RemoveAll()
    {
        // Only descendant connections are dropped; connections to ancestors stay.
        Structure_DisconnectAll((global::Graphic3d_Structure*) _NativeInstance, (global::Graphic3d_TypeOfConnection) Graphic3d_TypeOfConnection.DESCENDANT);
        GC.KeepAlive(this);
    }

    public unsafe void SetOwner(IntPtr theOwner)
    {
        // The address is stored as given at byte offset 80. Nothing here keeps the pointed-to
        // object alive, so the caller must do so for as long as Owner may be read. IntPtr.Zero
        // clears it.
        var native1 = (void*) theOwner;
        *(void**) ((byte*) _NativeInstance + 80) = native1;
        GC.KeepAlive(this);
    }

    public unsafe IntPtr Owner()
    {
        // Returns the raw address at byte offset 80 that SetOwner writes, with no check or
        // ownership; after SetOwner(IntPtr.Zero) this returns IntPtr.Zero.
        var _ret = new IntPtr(*(void**) ((byte*) _NativeInstance + 80));
        var __ret = _ret;
        GC.KeepAlive(this);
        return __ret;
    }

    public unsafe void SetHLRValidation([MarshalAs(UnmanagedType.U1)] bool theFlag)
    {
        Structure_SetHLRValidation((global::Graphic3d_Structure*) _NativeInstance, theFlag);
        GC.KeepAlive(this);
    }

    public unsafe void SetMutable([MarshalAs(UnmanagedType.U1)] bool theIsMutable)
    {
        Structure_SetMutable((global::Graphic3d_Structure*) _NativeInstance, theIsMutable);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsMutable()
    {
        var _ret = Structure_IsMutable((global::Graphic3d_Structure*) _NativeInstance);
        GC.KeepAlive(this);
        return _ret;
    }

    public unsafe Graphic3d_TypeOfStructure ComputeVisual()
    {
        // Slot 22 is byte offset 88, next to Visual's slot 21; the int is cast to the enum without
        // a range check.
        var _ret = ((int*) _NativeInstance)[22];
        GC.KeepAlive(this);
        return (Graphic3d_TypeOfStructure) _ret;
    }

    public unsafe void GraphicClear([MarshalAs(UnmanagedType.U1)] bool WithDestruction)
    {
        Structure_GraphicClear((global::Graphic3d_Structure*) _NativeInstance, WithDestruction);
        GC.KeepAlive(this);
    }

    public unsafe void SetComputeVisual(Graphic3d_TypeOfStructure theVisual)
    {
        // COMPUTED is ignored and leaves the stored value unchanged. Any other value is written
        // directly.
        if (theVisual != Graphic3d_TypeOfStructure.COMPUTED)
        {
            ((int*) _NativeInstance)[22] = (int) theVisual;
        }
        
        // Runs on both paths, including the ignored COMPUTED case.
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Null maps to null. The native runtime type is tested against PrsMgr_Presentation before
    /// Prs3d_PresentationShadow, so an object of both kinds gets the presentation wrapper; any
    /// other kind gets a plain Graphic3d_Structure.
    /// </summary>
    internal static unsafe Graphic3d_Structure CreateDowncasted(global::Graphic3d_Structure* instance)
    {
        if (instance == null)
        {
            return null;
        }
        else if (Transient_IsKind((global::Standard_Transient*) instance, PrsMgr_Presentation_GetTypeDescriptor()))
        {
            return PrsMgr_Presentation.CreateDowncasted((global::PrsMgr_Presentation*) instance);
        }
        else if (Transient_IsKind((global::Standard_Transient*) instance, Prs3d_PresentationShadow_GetTypeDescriptor()))
        {
            return Prs3d_PresentationShadow.CreateDowncasted((global::Prs3d_PresentationShadow*) instance);
        }
        else
        {
            return new Graphic3d_Structure(instance);
        }
    }
}
