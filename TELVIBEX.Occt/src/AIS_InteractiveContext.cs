/*
 * Exposes a native interactive context to managed code. Each method either forwards its arguments
 * to a matching Module1 function or reads and writes a field of the native object in place.
 * Display and erase, selection and picking, detected-entity iteration, highlighting and the
 * context's default drawing settings all act on one shared native object. Several getter and
 * setter pairs touch the same native field, so a value written by one is exactly what the other
 * reads back. Overloads that omit optional arguments fill in fixed defaults and then call the same
 * native function as the full overload.
 */
using System;

namespace TELVIBEX.Occt;

/// <summary>
/// Wraps a native AIS_InteractiveContext. Every member reads _NativeInstance and ends with
/// GC.KeepAlive(this), which keeps the wrapper reachable until the native call or field access
/// returns. Without it, the collector may reclaim the wrapper as soon as the pointer has been read,
/// while native code is still using it.
/// </summary>
public sealed unsafe partial class AIS_InteractiveContext : Standard_Transient
{
    /// <summary>
    /// The pointer is stored upcast to Standard_Transient. NativeInstance and every member cast it
    /// back, which is valid only because this constructor accepts nothing but an
    /// AIS_InteractiveContext pointer.
    /// </summary>
    internal AIS_InteractiveContext(global::AIS_InteractiveContext* nativeInstance) : base((global::Standard_Transient*)nativeInstance)
    {
    }

    /// <summary>
    /// Visible only inside this assembly. It applies the same cast that each method below writes
    /// inline on _NativeInstance.
    /// </summary>
    internal global::AIS_InteractiveContext* NativeInstance => (global::AIS_InteractiveContext*) _NativeInstance;

    /// <summary>
    /// Writes the native field directly instead of calling a native setter, and stores the flag as
    /// byte 1 or 0.
    /// </summary>
    public void SetAutoActivateSelection(bool theIsAuto)
    {
        (*(global::AIS_InteractiveContext*) _NativeInstance).myToActivateStandardModes = (byte) (theIsAuto ? 1 : 0);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Reads back what SetAutoActivateSelection stored. It returns true after
    /// SetAutoActivateSelection(true) and false after SetAutoActivateSelection(false).
    /// </summary>
    public bool GetAutoActivateSelection()
    {
        // Any nonzero byte reads as true. The byte round trip on return leaves the value
        // unchanged.
        var __ret_tmp = (*(global::AIS_InteractiveContext*) _NativeInstance).myToActivateStandardModes != 0;
        GC.KeepAlive(this);
        return (byte) (__ret_tmp ? 1 : 0) != 0;
    }

    /// <summary>
    /// EraseAll, DisplayAll, EraseSelected, DisplaySelected and RemoveAll share one shape. Each
    /// passes the pointer and the viewer-update flag unchanged to a matching Module1 function, adds
    /// no checks and returns nothing, so any effect shows only in the native state afterwards.
    /// </summary>
    public void EraseAll(bool theToUpdateViewer)
    {
        Module1.AIS_InteractiveContext_EraseAll((global::AIS_InteractiveContext*) _NativeInstance, theToUpdateViewer);
        GC.KeepAlive(this);
    }

    public void DisplayAll(bool theToUpdateViewer)
    {
        Module1.AIS_InteractiveContext_DisplayAll((global::AIS_InteractiveContext*) _NativeInstance, theToUpdateViewer);
        GC.KeepAlive(this);
    }

    public void EraseSelected(bool theToUpdateViewer)
    {
        Module1.AIS_InteractiveContext_EraseSelected((global::AIS_InteractiveContext*) _NativeInstance, theToUpdateViewer);
        GC.KeepAlive(this);
    }

    public void DisplaySelected(bool theToUpdateViewer)
    {
        Module1.AIS_InteractiveContext_DisplaySelected((global::AIS_InteractiveContext*) _NativeInstance,
            theToUpdateViewer);

        GC.KeepAlive(this);
    }

    public void RemoveAll(bool theToUpdateViewer)
    {
        Module1.AIS_InteractiveContext_RemoveAll((global::AIS_InteractiveContext*) _NativeInstance, theToUpdateViewer);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Managed enum arguments are cast straight to their native counterparts here and throughout
    /// the class. Both sides must therefore keep identical numeric values, and the same holds for
    /// returned statuses.
    /// </summary>
    public void Redisplay(AIS_KindOfInteractive theTypeOfObject, int theSignature, bool theToUpdateViewer)
    {
        // theSignature is forwarded without a range check. Only the kind argument goes through an
        // enum cast.
        Module1.AIS_InteractiveContext_Redisplay((global::AIS_InteractiveContext*) _NativeInstance,
            (global::AIS_KindOfInteractive) theTypeOfObject, theSignature, theToUpdateViewer);

        GC.KeepAlive(this);
    }

    public void SetDisplayMode(int theMode, bool theToUpdateViewer)
    {
        // theMode is a plain int passed as given, and the wrapper does not validate it.
        Module1.AIS_InteractiveContext_SetDisplayMode((global::AIS_InteractiveContext*) _NativeInstance, theMode,
            theToUpdateViewer);

        GC.KeepAlive(this);
    }

    /// <summary>
    /// The parameterless overload sets the tolerance to 2.
    /// </summary>
    public void SetPixelTolerance()
    {
        Module1.AIS_InteractiveContext_SetPixelTolerance((global::AIS_InteractiveContext*) _NativeInstance, 2);
        GC.KeepAlive(this);
    }

    public void SetPixelTolerance(int thePrecision)
    {
        // thePrecision is forwarded without validation, so zero or negative values reach the
        // native call unchanged. PixelTolerance then reads the value back through a separate
        // native getter.
        Module1.AIS_InteractiveContext_SetPixelTolerance((global::AIS_InteractiveContext*) _NativeInstance, thePrecision);
        GC.KeepAlive(this);
    }

    public int PixelTolerance()
    {
        // The tolerance comes from a native call rather than a direct field read, unlike the flag
        // getters in this class.
        var __ret_tmp = Module1.AIS_InteractiveContext_PixelTolerance((global::AIS_InteractiveContext*) _NativeInstance);
        GC.KeepAlive(this);
        return __ret_tmp;
    }

    /// <summary>
    /// Passes false, so no immediate redraw happens.
    /// </summary>
    public bool ClearDetected()
    {
        var __ret_tmp = Module1.AIS_InteractiveContext_ClearDetected((global::AIS_InteractiveContext*) _NativeInstance, false);
        GC.KeepAlive(this);
        return __ret_tmp;
    }

    public bool ClearDetected(bool theToRedrawImmediate)
    {
        // The native result is returned as is, and the wrapper adds no redraw of its own.
        var __ret_tmp = Module1.AIS_InteractiveContext_ClearDetected((global::AIS_InteractiveContext*) _NativeInstance,
            theToRedrawImmediate);

        GC.KeepAlive(this);
        return __ret_tmp;
    }

    /// <summary>
    /// Reads the sequence size directly. The result is true exactly when myDetectedSeq holds at
    /// least one entry, and false for an empty sequence.
    /// </summary>
    public bool HasDetected()
    {
        // Trace: mySize 0 maps to byte 1, and 1 == 0 is false; mySize 3 maps to byte 0, and 0 == 0
        // is true. The two inversions together yield the non-empty test without a native call.
        var __ret_tmp =
            ((*(global::AIS_InteractiveContext*) _NativeInstance).myDetectedSeq.mySize == 0
                ? (byte) 1
                : (byte) 0) == 0;

        GC.KeepAlive(this);
        return (byte) (__ret_tmp ? 1 : 0) != 0;
    }

    public bool HasDetectedShape()
    {
        // Answered by the native side, not by inspecting myDetectedSeq as HasDetected does.
        var __ret_tmp = Module1.AIS_InteractiveContext_HasDetectedShape((global::AIS_InteractiveContext*) _NativeInstance);
        GC.KeepAlive(this);
        return __ret_tmp;
    }

    public bool HasNextDetected()
    {
        // Asked of the native side. It does not read the myDetectedSeqIter cursor that
        // NextDetected advances.
        var __ret_tmp = Module1.AIS_InteractiveContext_HasNextDetected((global::AIS_InteractiveContext*) _NativeInstance);
        GC.KeepAlive(this);
        return __ret_tmp;
    }

    /// <summary>
    /// InitDetected, MoreDetected and NextDetected form one loop: call Init first, then Next while
    /// More returns true.
    /// </summary>
    public void InitDetected()
    {
        // Positions the detected-entity cursor on the native side. After this call, NextDetected
        // only adds one to myDetectedSeqIter.
        Module1.AIS_InteractiveContext_InitDetected((global::AIS_InteractiveContext*) _NativeInstance);
        GC.KeepAlive(this);
    }

    public bool MoreDetected()
    {
        // The loop condition comes from the native call, so the loop ends when the native side
        // reports no further entries.
        var __ret_tmp = Module1.AIS_InteractiveContext_MoreDetected((global::AIS_InteractiveContext*) _NativeInstance);
        GC.KeepAlive(this);
        return __ret_tmp;
    }

    /// <summary>
    /// Only increments the cursor field by one. No bound against myDetectedSeq is checked here, so
    /// keep calls inside an InitDetected/MoreDetected loop.
    /// </summary>
    public void NextDetected()
    {
        // The pointer is cast once into a local, and the cursor field is then changed in place. A
        // cursor at 2 becomes 3.
        var __this_tmp = (global::AIS_InteractiveContext*) _NativeInstance;
        (*__this_tmp).myDetectedSeqIter += 1;
        GC.KeepAlive(this);
    }

    /// <summary>
    /// The parameterless overload uses AIS_SelectionScheme_Replace.
    /// </summary>
    public AIS_StatusOfPick SelectDetected()
    {
        var __ret_tmp = Module1.AIS_InteractiveContext_SelectDetected((global::AIS_InteractiveContext*) _NativeInstance,
            global::AIS_SelectionScheme.AIS_SelectionScheme_Replace);
        GC.KeepAlive(this);
        return (AIS_StatusOfPick) __ret_tmp;
    }

    public AIS_StatusOfPick SelectDetected(AIS_SelectionScheme theSelScheme)
    {
        // The returned native status is cast back to AIS_StatusOfPick without a range check, as in
        // every Select overload.
        var __ret_tmp = Module1.AIS_InteractiveContext_SelectDetected((global::AIS_InteractiveContext*) _NativeInstance,
            (global::AIS_SelectionScheme) theSelScheme);

        GC.KeepAlive(this);
        return (AIS_StatusOfPick) __ret_tmp;
    }

    public AIS_StatusOfPick Select(bool theToUpdateViewer)
    {
        // Select(bool) and ShiftSelect both forward a single viewer-update flag and cast the
        // native status back to the managed enum.
        var __ret_tmp = Module1.AIS_InteractiveContext_Select((global::AIS_InteractiveContext*) _NativeInstance,
            theToUpdateViewer);

        GC.KeepAlive(this);
        return (AIS_StatusOfPick) __ret_tmp;
    }

    /// <summary>
    /// theOwners is dereferenced for its native pointer, so a null list throws
    /// NullReferenceException before any native call.
    /// </summary>
    public AIS_StatusOfPick Select(AIS_NArray1OfEntityOwner theOwners, AIS_SelectionScheme theSelScheme)
    {
        var __ret_tmp = Module1.AIS_InteractiveContext_Select((global::AIS_InteractiveContext*) _NativeInstance,
            theOwners.NativeInstance, (global::AIS_SelectionScheme) theSelScheme);

        GC.KeepAlive(this);
        return (AIS_StatusOfPick) __ret_tmp;
    }

    /// <summary>
    /// Reads the byte that SetToHilightSelected writes, so the pair round-trips. Any nonzero byte
    /// counts as true.
    /// </summary>
    public bool ToHilightSelected()
    {
        var __ret_tmp = (*(global::AIS_InteractiveContext*) _NativeInstance).hasHlrOnBeforeRemoveAll != 0;
        GC.KeepAlive(this);
        return (byte) (__ret_tmp ? 1 : 0) != 0;
    }

    public void SetToHilightSelected(bool toHilight)
    {
        (*(global::AIS_InteractiveContext*) _NativeInstance).hasHlrOnBeforeRemoveAll = (byte) (toHilight ? 1 : 0);
        GC.KeepAlive(this);
    }

    public bool AutomaticHilight()
    {
        // Any nonzero byte reads as true. SetAutomaticHilight below writes only 1 or 0 into this
        // field.
        var __ret_tmp = (*(global::AIS_InteractiveContext*) _NativeInstance).automaticHilight != 0;
        GC.KeepAlive(this);
        return (byte) (__ret_tmp ? 1 : 0) != 0;
    }

    public void SetAutomaticHilight(bool theStatus)
    {
        (*(global::AIS_InteractiveContext*) _NativeInstance).automaticHilight = (byte) (theStatus ? 1 : 0);
        GC.KeepAlive(this);
    }

    public void HilightSelected(bool theToUpdateViewer)
    {
        // HilightCurrents forwards to this same native function, so both methods have the same
        // effect.
        Module1.AIS_InteractiveContext_HilightSelected((global::AIS_InteractiveContext*) _NativeInstance, theToUpdateViewer);
        GC.KeepAlive(this);
    }

    public void UnhilightSelected(bool theToUpdateViewer)
    {
        Module1.AIS_InteractiveContext_UnhilightSelected((global::AIS_InteractiveContext*) _NativeInstance, theToUpdateViewer);
        GC.KeepAlive(this);
    }

    public void UpdateSelected(bool theToUpdateViewer)
    {
        // UpdateCurrent also reaches this native function, but with the flag fixed to true.
        Module1.AIS_InteractiveContext_UpdateSelected((global::AIS_InteractiveContext*) _NativeInstance, theToUpdateViewer);
        GC.KeepAlive(this);
    }

    public void ClearSelected(bool theToUpdateViewer)
    {
        // ClearCurrents calls this same native function with the caller's flag.
        Module1.AIS_InteractiveContext_ClearSelected((global::AIS_InteractiveContext*) _NativeInstance, theToUpdateViewer);
        GC.KeepAlive(this);
    }

    public bool HasSelectedShape()
    {
        var __ret_tmp = Module1.AIS_InteractiveContext_HasSelectedShape((global::AIS_InteractiveContext*) _NativeInstance);
        GC.KeepAlive(this);
        return __ret_tmp;
    }

    public bool HasApplicative()
    {
        bool __ret_tmp;
        // Declared first and assigned on the next line. The result is the same as the
        // single-statement form the other getters use.
        __ret_tmp = Module1.AIS_InteractiveContext_HasApplicative((global::AIS_InteractiveContext*) _NativeInstance);

        GC.KeepAlive(this);
        return __ret_tmp;
    }

    public bool BeginImmediateDraw()
    {
        // The wrapper does not track whether a begin is later matched by EndImmediateDraw. Both
        // methods return the native result unchanged.
        var __ret_tmp = Module1.AIS_InteractiveContext_BeginImmediateDraw((global::AIS_InteractiveContext*) _NativeInstance);
        GC.KeepAlive(this);
        return __ret_tmp;
    }

    public bool EndImmediateDraw()
    {
        var __ret_tmp = Module1.AIS_InteractiveContext_EndImmediateDraw((global::AIS_InteractiveContext*) _NativeInstance);
        GC.KeepAlive(this);
        return __ret_tmp;
    }

    public bool IsImmediateModeOn()
    {
        // Reports the native immediate-mode state at the moment of the call. Nothing is cached in
        // the wrapper.
        var __ret_tmp = Module1.AIS_InteractiveContext_IsImmediateModeOn((global::AIS_InteractiveContext*) _NativeInstance);
        GC.KeepAlive(this);
        return __ret_tmp;
    }

    /// <summary>
    /// The single-argument overload passes theIsForce as false.
    /// </summary>
    public void Activate(int theMode)
    {
        Module1.AIS_InteractiveContext_Activate((global::AIS_InteractiveContext*) _NativeInstance, theMode, false);
        GC.KeepAlive(this);
    }

    public void Activate(int theMode, bool theIsForce)
    {
        // theIsForce is passed as given, and theMode is a plain int with no range check.
        Module1.AIS_InteractiveContext_Activate((global::AIS_InteractiveContext*) _NativeInstance, theMode, theIsForce);
        GC.KeepAlive(this);
    }

    public void Deactivate()
    {
        // The parameterless overload calls its own native entry point rather than passing a
        // default mode to the one-argument form.
        Module1.AIS_InteractiveContext_Deactivate((global::AIS_InteractiveContext*) _NativeInstance);
        GC.KeepAlive(this);
    }

    public void Deactivate(int theMode)
    {
        Module1.AIS_InteractiveContext_Deactivate((global::AIS_InteractiveContext*) _NativeInstance, theMode);
        GC.KeepAlive(this);
    }

    public void RemoveFilters()
    {
        // Takes no arguments and returns nothing, so any change is visible only through later
        // native calls.
        Module1.AIS_InteractiveContext_RemoveFilters((global::AIS_InteractiveContext*) _NativeInstance);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Reads the native field directly, with no native call involved; the setter below writes it
    /// the same way.
    /// </summary>
    public SelectMgr_PickingStrategy PickingStrategy()
    {
        var __ret_tmp = (*(global::AIS_InteractiveContext*) _NativeInstance).pickingStrategy;
        GC.KeepAlive(this);
        return (SelectMgr_PickingStrategy) __ret_tmp;
    }

    public void SetPickingStrategy(SelectMgr_PickingStrategy theStrategy)
    {
        (*(global::AIS_InteractiveContext*) _NativeInstance).pickingStrategy = (global::SelectMgr_PickingStrategy) theStrategy;
        // The enum value is written straight into the native field, so PickingStrategy returns
        // exactly this value on the next read.
        GC.KeepAlive(this);
    }

    public void UpdateCurrentViewer()
    {
        // Forwards only the pointer. No flag or argument is involved.
        Module1.AIS_InteractiveContext_UpdateCurrentViewer((global::AIS_InteractiveContext*) _NativeInstance);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Results go into the caller's list. That list is dereferenced for its pointer, so null throws
    /// before the native call; the same applies to every list-filling overload below.
    /// </summary>
    public void DisplayedObjects(AIS_KindOfInteractive theWhichKind, int theWhichSignature,
        AIS_ListOfInteractive theListOfIO)
    {
        Module1.AIS_InteractiveContext_DisplayedObjects((global::AIS_InteractiveContext*) _NativeInstance,
            (global::AIS_KindOfInteractive) theWhichKind, theWhichSignature, theListOfIO.NativeInstance);

        GC.KeepAlive(this);
    }

    public void DisplayedObjects(AIS_ListOfInteractive aListOfIO)
    {
        // With no kind or signature filter, this overload calls a separate native overload instead
        // of supplying defaults here.
        Module1.AIS_InteractiveContext_DisplayedObjects((global::AIS_InteractiveContext*) _NativeInstance,
            aListOfIO.NativeInstance);

        GC.KeepAlive(this);
    }

    public void ErasedObjects(AIS_KindOfInteractive theWhichKind, int theWhichSignature,
        AIS_ListOfInteractive theListOfIO)
    {
        Module1.AIS_InteractiveContext_ErasedObjects((global::AIS_InteractiveContext*) _NativeInstance,
            (global::AIS_KindOfInteractive) theWhichKind, theWhichSignature, theListOfIO.NativeInstance);

        GC.KeepAlive(this);
    }

    public void ErasedObjects(AIS_ListOfInteractive theListOfIO)
    {
        // Like the filtered form, this fills the caller's list and returns nothing.
        Module1.AIS_InteractiveContext_ErasedObjects((global::AIS_InteractiveContext*) _NativeInstance,
            theListOfIO.NativeInstance);

        GC.KeepAlive(this);
    }

    public void ObjectsByDisplayStatus(AIS_KindOfInteractive WhichKind, int WhichSignature,
        PrsMgr_DisplayStatus theStatus, AIS_ListOfInteractive theListOfIO)
    {
        // theStatus is cast to PrsMgr_DisplayStatus, so its numeric values must line up with the
        // native enum just as the kind argument's do.
        Module1.AIS_InteractiveContext_ObjectsByDisplayStatus((global::AIS_InteractiveContext*) _NativeInstance,
            (global::AIS_KindOfInteractive) WhichKind, WhichSignature, (global::PrsMgr_DisplayStatus) theStatus,
            theListOfIO.NativeInstance);

        GC.KeepAlive(this);
    }

    public void ObjectsByDisplayStatus(PrsMgr_DisplayStatus theStatus, AIS_ListOfInteractive theListOfIO)
    {
        // This overload has no kind or signature and calls a separate native overload rather than
        // passing defaults.
        Module1.AIS_InteractiveContext_ObjectsByDisplayStatus((global::AIS_InteractiveContext*) _NativeInstance,
            (global::PrsMgr_DisplayStatus) theStatus, theListOfIO.NativeInstance);

        GC.KeepAlive(this);
    }

    /// <summary>
    /// Defaults are AIS_KindOfInteractive_None and signature -1. The two-argument overload keeps -1
    /// as well.
    /// </summary>
    public void ObjectsInside(AIS_ListOfInteractive aListOfIO)
    {
        Module1.AIS_InteractiveContext_ObjectsInside((global::AIS_InteractiveContext*) _NativeInstance,
            aListOfIO.NativeInstance, global::AIS_KindOfInteractive.AIS_KindOfInteractive_None, -1);

        GC.KeepAlive(this);
    }

    public void ObjectsInside(AIS_ListOfInteractive aListOfIO, AIS_KindOfInteractive WhichKind)
    {
        // Only the kind is taken from the caller. The signature is fixed at -1, as in the
        // one-argument overload.
        Module1.AIS_InteractiveContext_ObjectsInside((global::AIS_InteractiveContext*) _NativeInstance,
            aListOfIO.NativeInstance, (global::AIS_KindOfInteractive) WhichKind, -1);

        GC.KeepAlive(this);
    }

    public void ObjectsInside(AIS_ListOfInteractive aListOfIO, AIS_KindOfInteractive WhichKind, int WhichSignature)
    {
        Module1.AIS_InteractiveContext_ObjectsInside((global::AIS_InteractiveContext*) _NativeInstance,
            aListOfIO.NativeInstance, (global::AIS_KindOfInteractive) WhichKind, WhichSignature);

        GC.KeepAlive(this);
    }

    public void RebuildSelectionStructs()
    {
        // Takes only the pointer and returns nothing.
        Module1.AIS_InteractiveContext_RebuildSelectionStructs((global::AIS_InteractiveContext*) _NativeInstance);
        GC.KeepAlive(this);
    }

    public void SetTrihedronSize(double theSize, bool theToUpdateViewer)
    {
        // theSize is not checked here, so zero or negative sizes reach the native call unchanged.
        Module1.AIS_InteractiveContext_SetTrihedronSize((global::AIS_InteractiveContext*) _NativeInstance, theSize,
            theToUpdateViewer);
        GC.KeepAlive(this);
    }

    public double TrihedronSize()
    {
        // Read back through a native call. Nothing is cached on the managed side.
        var __ret_tmp = Module1.AIS_InteractiveContext_TrihedronSize((global::AIS_InteractiveContext*) _NativeInstance);
        GC.KeepAlive(this);
        return __ret_tmp;
    }

    public void SetPlaneSize(double theSize, bool theToUpdateViewer)
    {
        // The single-size overload forwards one value to its own native overload. It does not copy
        // the value into X and Y here.
        Module1.AIS_InteractiveContext_SetPlaneSize((global::AIS_InteractiveContext*) _NativeInstance, theSize,
            theToUpdateViewer);
        GC.KeepAlive(this);
    }

    public void SetPlaneSize(double theSizeX, double theSizeY, bool theToUpdateViewer)
    {
        Module1.AIS_InteractiveContext_SetPlaneSize((global::AIS_InteractiveContext*) _NativeInstance, theSizeX, theSizeY,
            theToUpdateViewer);

        GC.KeepAlive(this);
    }

    /// <summary>
    /// Deviation, hidden-line and iso-on-plane or iso-on-triangulation settings all act on the
    /// context's myDefaultDrawer rather than on a single object.
    /// </summary>
    public void SetDeviationCoefficient(double theCoefficient)
    {
        Module1.Prs3d_Drawer_SetDeviationCoefficient((*(global::AIS_InteractiveContext*) _NativeInstance).myDefaultDrawer,
            theCoefficient);

        GC.KeepAlive(this);
    }

    public void SetDeviationAngle(double theAngle)
    {
        // theAngle is passed as given, with no unit conversion or range check in the wrapper.
        Module1.Prs3d_Drawer_SetDeviationAngle((*(global::AIS_InteractiveContext*) _NativeInstance).myDefaultDrawer,
            theAngle);

        GC.KeepAlive(this);
    }

    public double DeviationCoefficient()
    {
        // Each call dereferences myDefaultDrawer from the native context at call time. Getter and
        // setter therefore act on whatever drawer that field holds at that moment.
        var __ret_tmp = Module1.Prs3d_Drawer_DeviationCoefficient((*(global::AIS_InteractiveContext*) _NativeInstance)
            .myDefaultDrawer);

        GC.KeepAlive(this);
        return __ret_tmp;
    }

    public double DeviationAngle()
    {
        var __ret_tmp = Module1.Prs3d_Drawer_DeviationAngle((*(global::AIS_InteractiveContext*) _NativeInstance)
            .myDefaultDrawer);

        GC.KeepAlive(this);
        return __ret_tmp;
    }

    public bool DrawHiddenLine()
    {
        // Reads the hidden-line state from the context's default drawer, the same drawer the
        // enable and disable calls below change.
        var __ret_tmp = Module1.Prs3d_Drawer_DrawHiddenLine((*(global::AIS_InteractiveContext*) _NativeInstance)
            .myDefaultDrawer);

        GC.KeepAlive(this);
        return __ret_tmp;
    }

    public void EnableDrawHiddenLine()
    {
        // Takes no value. The enabled state is then read through DrawHiddenLine.
        Module1.Prs3d_Drawer_EnableDrawHiddenLine((*(global::AIS_InteractiveContext*) _NativeInstance).myDefaultDrawer);
        GC.KeepAlive(this);
    }

    public void DisableDrawHiddenLine()
    {
        Module1.Prs3d_Drawer_DisableDrawHiddenLine((*(global::AIS_InteractiveContext*) _NativeInstance).myDefaultDrawer);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Without WhichIsos, AIS_TOI_Both is passed. The parameterless IsoNumber reads back with the
    /// same value.
    /// </summary>
    public void SetIsoNumber(int NbIsos)
    {
        Module1.AIS_InteractiveContext_SetIsoNumber((global::AIS_InteractiveContext*) _NativeInstance, NbIsos,
            global::AIS_TypeOfIso.AIS_TOI_Both);

        GC.KeepAlive(this);
    }

    public void SetIsoNumber(int NbIsos, AIS_TypeOfIso WhichIsos)
    {
        // WhichIsos is cast to the native enum. A matching IsoNumber(WhichIsos) call reads the
        // count for the same kind.
        Module1.AIS_InteractiveContext_SetIsoNumber((global::AIS_InteractiveContext*) _NativeInstance, NbIsos,
            (global::AIS_TypeOfIso) WhichIsos);

        GC.KeepAlive(this);
    }

    public int IsoNumber()
    {
        var __ret_tmp = Module1.AIS_InteractiveContext_IsoNumber((global::AIS_InteractiveContext*) _NativeInstance,
            global::AIS_TypeOfIso.AIS_TOI_Both);

        GC.KeepAlive(this);
        return __ret_tmp;
    }

    public int IsoNumber(AIS_TypeOfIso WhichIsos)
    {
        // The kind is forwarded, so the count returned belongs to that kind only.
        var __ret_tmp = Module1.AIS_InteractiveContext_IsoNumber((global::AIS_InteractiveContext*) _NativeInstance,
            (global::AIS_TypeOfIso) WhichIsos);

        GC.KeepAlive(this);
        return __ret_tmp;
    }

    public bool IsoOnPlane()
    {
        var __ret_tmp = Module1.Prs3d_Drawer_IsoOnPlane((*(global::AIS_InteractiveContext*) _NativeInstance).myDefaultDrawer);

        GC.KeepAlive(this);
        return __ret_tmp;
    }

    /// <summary>
    /// This has the same name as the getter above; the bool overload is the setter.
    /// </summary>
    public void IsoOnPlane(bool theToSwitchOn)
    {
        Module1.Prs3d_Drawer_SetIsoOnPlane((*(global::AIS_InteractiveContext*) _NativeInstance).myDefaultDrawer, theToSwitchOn);

        GC.KeepAlive(this);
    }

    public bool IsoOnTriangulation()
    {
        var __ret_tmp =
            Module1.Prs3d_Drawer_IsoOnTriangulation((*(global::AIS_InteractiveContext*) _NativeInstance).myDefaultDrawer);

        GC.KeepAlive(this);
        return __ret_tmp;
    }

    public void IsoOnTriangulation(bool theToSwitchOn)
    {
        // Setter overload of IsoOnTriangulation, writing through the same default drawer that the
        // getter above reads.
        Module1.Prs3d_Drawer_SetIsoOnTriangulation((*(global::AIS_InteractiveContext*) _NativeInstance).myDefaultDrawer,
            theToSwitchOn);

        GC.KeepAlive(this);
    }

    public AIS_StatusOfPick ShiftSelect(bool theToUpdateViewer)
    {
        // The native status is cast straight back to AIS_StatusOfPick, as in the Select overloads.
        var __ret_tmp = Module1.AIS_InteractiveContext_ShiftSelect((global::AIS_InteractiveContext*) _NativeInstance,
            theToUpdateViewer);

        GC.KeepAlive(this);
        return (AIS_StatusOfPick) __ret_tmp;
    }

    /// <summary>
    /// Always passes true, so the viewer is always updated.
    /// </summary>
    public void UpdateCurrent()
    {
        Module1.AIS_InteractiveContext_UpdateSelected((global::AIS_InteractiveContext*) _NativeInstance, true);
        GC.KeepAlive(this);
    }

    public bool MoreCurrent()
    {
        // Asked of the native side on every call. No cursor is kept in this wrapper.
        var __ret_tmp = Module1.AIS_InteractiveContext_MoreCurrent((global::AIS_InteractiveContext*) _NativeInstance);
        GC.KeepAlive(this);
        return __ret_tmp;
    }

    public int NbCurrents()
    {
        // The count comes from the native call and is not cached, so it reflects the selection at
        // the moment of the call.
        var __ret_tmp = Module1.AIS_InteractiveContext_NbCurrents((global::AIS_InteractiveContext*) _NativeInstance);
        GC.KeepAlive(this);
        return __ret_tmp;
    }

    /// <summary>
    /// The Current methods forward to the same native calls as their Selected counterparts.
    /// </summary>
    public void HilightCurrents(bool theToUpdateViewer)
    {
        Module1.AIS_InteractiveContext_HilightSelected((global::AIS_InteractiveContext*) _NativeInstance, theToUpdateViewer);
        GC.KeepAlive(this);
    }

    public void UnhilightCurrents(bool theToUpdateViewer)
    {
        // Forwards to the same native unhighlight call as UnhilightSelected, passing the caller's
        // flag.
        Module1.AIS_InteractiveContext_UnhilightSelected((global::AIS_InteractiveContext*) _NativeInstance, theToUpdateViewer);
        GC.KeepAlive(this);
    }

    public void ClearCurrents(bool theToUpdateViewer)
    {
        // Forwards to the same native clear call as ClearSelected.
        Module1.AIS_InteractiveContext_ClearSelected((global::AIS_InteractiveContext*) _NativeInstance, theToUpdateViewer);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Wraps the pointer as given; no runtime type check is made.
    /// </summary>
    internal static AIS_InteractiveContext CreateDowncasted(global::AIS_InteractiveContext* instance)
    {
        // A new wrapper is built on each call. Two calls with one pointer give two distinct
        // managed objects over the same native context.
        return new AIS_InteractiveContext(instance);
    }
}
