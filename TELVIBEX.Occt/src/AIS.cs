/*
 * Wraps native AIS-side objects in managed classes. The classes read and write native fields
 * through raw pointers and hand other work to Module1 calls. Two abstract bases,
 * NativeObjectBase12 and NativeAisBase, each hold a native pointer and an ownership flag. Dispose
 * and the finalizer share one release path, and AIS_WalkDelta and AIS both pass false for that
 * flag, so neither frees what it wraps. The other classes build on Standard_Transient,
 * SelectMgr_SelectableObject or SelectMgr_Filter and reinterpret the inherited _NativeInstance.
 * Accessors call GC.KeepAlive(this) after touching native memory, and the CreateDowncasted
 * factories pick the most specific wrapper for a native pointer.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

/// <summary>
/// Holds a native AIS_WalkDelta pointer and whether this wrapper must free it. Only the constructor
/// sets the pointer, and release sets it back to null, so null means released or never set.
/// </summary>
public abstract unsafe class NativeObjectBase12 : IDisposable
{
    public enum InitMode
    {
        Uninitialized,
    }

    /// <summary>
    /// The AIS_WalkDelta accessors dereference this without a null check, so they must not be
    /// called once it is null.
    /// </summary>
    protected global::AIS_WalkDelta* _NativeInstance;

    /// <summary>
    /// When false, release only drops the pointer and leaves the native object alone.
    /// </summary>
    protected bool _DeleteOnFinalize;

    /// <summary>
    /// Frees through Module1.delete with the pointer and the constant 152, then nulls the field so
    /// a second call does nothing. It is reached from ReleaseNativeInstance only when
    /// _DeleteOnFinalize is true.
    /// </summary>
    protected virtual void DeleteInstance()
    {
        if (_NativeInstance != null)
        {
            Module1.delete((void*)_NativeInstance, 152);
            _NativeInstance = null;
        }
    }

    /// <summary>
    /// Stores the pointer and the ownership choice as given; a null pointer is accepted and leaves
    /// the wrapper reporting IsDisposed as true.
    /// </summary>
    public NativeObjectBase12(global::AIS_WalkDelta* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    /// <summary>
    /// Sets ownership to true but leaves the pointer null, so IsDisposed reports true until a
    /// derived class stores a pointer in _NativeInstance.
    /// </summary>
    public NativeObjectBase12(InitMode init)
    {
        _DeleteOnFinalize = true;
    }

    /// <summary>
    /// Runs the same release path as Dispose; without ownership it only clears the pointer.
    /// </summary>
    ~NativeObjectBase12()
    {
        EliminateInstance();
    }

    private void EliminateInstance()
    {
        ReleaseNativeInstance();
    }

    /// <summary>
    /// Dispose and the finalizer both come here. The null check first makes repeated calls
    /// harmless, because after the first call the pointer is null and nothing else happens.
    /// Ownership decides whether the native object is freed, and the pointer is cleared either way.
    /// </summary>
    private void ReleaseNativeInstance()
    {
        if (_NativeInstance != null)
        {
            if (_DeleteOnFinalize)
            {
                DeleteInstance();
            }

            _NativeInstance = null;
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsDisposed()
    {
        // True once released, or when the wrapper was built with InitMode and no pointer was
        // stored later.
        return this == null || _NativeInstance == null;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public override bool Equals(object obj)
    {
        // Accepts obj only if it has this object's runtime type or a type derived from it, so null
        // or an unrelated wrapper gives false. Two accepted wrappers are equal when they hold the
        // same native address.
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return _NativeInstance == ((NativeObjectBase12)obj)._NativeInstance;
        }

        return false;
    }

    public override int GetHashCode()
    {
        // Hashes the native address, the same value Equals compares, so equal wrappers hash alike.
        return (int)_NativeInstance;
    }

    /// <summary>
    /// The disposing flag is not read: explicit disposal and finalization release the same way.
    /// </summary>
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        ReleaseNativeInstance();
    }

    public void Dispose()
    {
        Dispose(true);
        // Suppressing the finalizer after the release means it does not run the release path a
        // second time later.
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }
}

/// <summary>
/// A view over a native AIS_WalkDelta that does not own it. Both constructors pass false for
/// ownership, so disposing only forgets the pointer.
/// </summary>
public sealed unsafe class AIS_WalkDelta : NativeObjectBase12
{
    /// <summary>
    /// Passes false for ownership: Dispose and finalization clear the pointer but never call
    /// Module1.delete.
    /// </summary>
    public AIS_WalkDelta(global::AIS_WalkDelta* nativeInstance)
        : base(nativeInstance, false)
    {
    }

    /// <summary>
    /// Borrows the address behind the ref: it is never deleted on Dispose or finalization. The
    /// referenced storage must stay in place while wrapped.
    /// </summary>
    public AIS_WalkDelta(ref global::AIS_WalkDelta nativeInstance)
        : base((global::AIS_WalkDelta*)Unsafe.AsPointer(ref nativeInstance), false)
    {
    }

    /// <summary>
    /// Exposes the raw pointer, which is null after Dispose.
    /// </summary>
    public global::AIS_WalkDelta* NativeInstance => _NativeInstance;

    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsJumping()
    {
        // Any nonzero byte counts as true; the matching setter writes exactly 1 or 0.
        bool _IsJumping = _NativeInstance->_IsJumping != 0;
        // Keeps the wrapper reachable until the native read is done, so its finalizer cannot run
        // in between.
        GC.KeepAlive(this);
        return _IsJumping;
    }

    public void SetJumping([MarshalAs(UnmanagedType.U1)] bool theIsJumping)
    {
        // Stores 1 for true and 0 for false in the native byte.
        _NativeInstance->_IsJumping = (byte)(theIsJumping ? 1 : 0);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsCrouching()
    {
        bool _IsCrouching = _NativeInstance->_IsCrouching != 0;
        GC.KeepAlive(this);
        return _IsCrouching;
    }

    public void SetCrouching([MarshalAs(UnmanagedType.U1)] bool theIsCrouching)
    {
        _NativeInstance->_IsCrouching = (byte)(theIsCrouching ? 1 : 0);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsRunning()
    {
        bool _IsRunning = _NativeInstance->_IsRunning != 0;
        GC.KeepAlive(this);
        return _IsRunning;
    }

    public void SetRunning([MarshalAs(UnmanagedType.U1)] bool theIsRunning)
    {
        _NativeInstance->_IsRunning = (byte)(theIsRunning ? 1 : 0);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsDefined()
    {
        // Returns false only when the _IsDefined byte is 0 and Module1.ots also returns true. For
        // example, flag 0 with ots false gives true. Flag 1 gives true without calling ots,
        // because && stops early.
        int result;
        global::AIS_WalkDelta* nativeInstance = _NativeInstance;
        if (nativeInstance->_IsDefined == 0 && Module1.ots(nativeInstance))
        {
            result = 0;
        }
        else
        {
            result = 1;
        }

        GC.KeepAlive(this);
        return result != 0;
    }

    /// <summary>
    /// Writes only the flag; IsDefined can still report true with the flag at 0, depending on
    /// Module1.ots.
    /// </summary>
    public void SetDefined([MarshalAs(UnmanagedType.U1)] bool theIsDefined)
    {
        _NativeInstance->_IsDefined = (byte)(theIsDefined ? 1 : 0);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsEmpty()
    {
        // Calls Module1.ots with the pointer, the same call IsDefined makes when its flag is 0.
        bool result = Module1.ots(_NativeInstance);
        GC.KeepAlive(this);
        return result;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool ToMove()
    {
        bool result = Module1.otq(_NativeInstance);
        GC.KeepAlive(this);
        return result;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool ToRotate()
    {
        bool result = Module1.otr(_NativeInstance);
        GC.KeepAlive(this);
        return result;
    }
}

/// <summary>
/// Same ownership and release scheme as NativeObjectBase12, but for native AIS pointers, and
/// freeing goes through Module1.aiop.
/// </summary>
public abstract unsafe class NativeAisBase : IDisposable
{
    public enum InitMode
    {
        Uninitialized,
    }

    protected global::AIS* _NativeInstance;

    protected bool _DeleteOnFinalize;

    protected virtual void DeleteInstance()
    {
        if (_NativeInstance != null)
        {
            // Runs only when _DeleteOnFinalize is true; nulling afterwards makes a repeated call
            // skip the free.
            Module1.aiop(_NativeInstance);
            _NativeInstance = null;
        }
    }

    public NativeAisBase(global::AIS* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    /// <summary>
    /// Leaves the pointer null with ownership on; IsDisposed stays true until a pointer is stored.
    /// </summary>
    public NativeAisBase(InitMode init)
    {
        _DeleteOnFinalize = true;
    }

    ~NativeAisBase()
    {
        EliminateInstance();
    }

    private void EliminateInstance()
    {
        ReleaseNativeInstance();
    }

    /// <summary>
    /// Clears the pointer in every case and frees it first only under ownership; a second call
    /// finds null and returns at once.
    /// </summary>
    private void ReleaseNativeInstance()
    {
        if (_NativeInstance != null)
        {
            if (_DeleteOnFinalize)
            {
                DeleteInstance();
            }

            _NativeInstance = null;
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsDisposed()
    {
        return this == null || _NativeInstance == null;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public override bool Equals(object obj)
    {
        // Same rule as NativeObjectBase12.Equals: runtime-type check first, then address
        // comparison.
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return _NativeInstance == ((NativeAisBase)obj)._NativeInstance;
        }

        return false;
    }

    public override int GetHashCode()
    {
        // Uses the address as the hash so that it agrees with Equals.
        return (int)_NativeInstance;
    }

    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        ReleaseNativeInstance();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }
}

/// <summary>
/// Wraps a native AIS without ownership. Both constructors pass false, so Module1.aiop is never
/// reached through this class.
/// </summary>
public sealed unsafe class AIS : NativeAisBase
{
    public AIS(global::AIS* nativeInstance)
        : base(nativeInstance, false)
    {
    }

    /// <summary>
    /// Borrowing ctor: the native object behind the ref is never freed here.
    /// </summary>
    public AIS(ref global::AIS nativeInstance)
        : base((global::AIS*)Unsafe.AsPointer(ref nativeInstance), false)
    {
    }

    public global::AIS* NativeInstance => _NativeInstance;
}

public unsafe partial class AIS_InteractiveObject : SelectMgr_SelectableObject
{
    /// <summary>
    /// Used by derived classes; it stores no native pointer itself.
    /// </summary>
    protected AIS_InteractiveObject() { }

    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    internal unsafe AIS_InteractiveObject(global::AIS_InteractiveObject* nativeInstance) : base((global::SelectMgr_SelectableObject*)nativeInstance)
    {
    }

    /// <summary>
    /// Reinterprets the base's stored pointer. This is valid because the constructor stored an
    /// AIS_InteractiveObject pointer cast to its base type.
    /// </summary>
    internal new global::AIS_InteractiveObject* NativeInstance => (global::AIS_InteractiveObject*)_NativeInstance;

    public void Redisplay()
    {
        // The parameterless overload behaves like Redisplay(false).
        Module1.ajwb((global::AIS_InteractiveObject*)_NativeInstance, false);
        GC.KeepAlive(this);
    }

    public void Redisplay([MarshalAs(UnmanagedType.U1)] bool AllModes)
    {
        Module1.ajwb((global::AIS_InteractiveObject*)_NativeInstance, AllModes);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool HasInteractiveContext()
    {
        int result;
        // True when the native context pointer is set; no native call is made.
        if (NativeInstance->myAISContext == null)
        {
            result = 0;
        }
        else
        {
            result = 1;
        }

        GC.KeepAlive(this);
        return result != 0;
    }

    public AIS_InteractiveContext InteractiveContext()
    {
        // Copies the pointer before GC.KeepAlive, so the later null test and wrapper creation use
        // this copy.
        var ret = NativeInstance->myAISContext;
        GC.KeepAlive(this);
        AIS_InteractiveContext __retval;
        // A null context gives null. Otherwise every call builds a new AIS_InteractiveContext
        // wrapper, so two calls return distinct wrapper objects over the same pointer.
        if (ret == null)
        {
            __retval = null;
        }
        else
        {
            __retval = new AIS_InteractiveContext(ret);
        }

        return __retval;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool HasOwner()
    {
        // Reads the first pointer-sized word at myOwner's address and compares it with null,
        // without calling native code.
        bool result = *(void**)&NativeInstance->myOwner != null;
        GC.KeepAlive(this);
        return result;
    }

    public void ClearOwner()
    {
        // Passes the address of myOwner rather than its value, so Module1.mdg works on the field
        // in place.
        Module1.mdg(&NativeInstance->myOwner);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool HasPresentation()
    {
        // Forwards to Module1.ajvz with the reinterpreted pointer and returns its answer
        // unchanged.
        bool result = Module1.ajvz((global::AIS_InteractiveObject*)_NativeInstance);
        GC.KeepAlive(this);
        return result;
    }

    /// <summary>
    /// A null pointer gives null. Otherwise the tests run top to bottom, each passing the instance
    /// and a value from its own Module1 call to Module1.ajbs. The first test that returns true
    /// picks the wrapper, so reordering changes the result whenever more than one test would pass.
    /// </summary>
    internal static AIS_InteractiveObject CreateDowncasted(global::AIS_InteractiveObject* instance)
    {
        if (instance == null)
        {
            return null;
        }

        if (Module1.ajbs((global::Standard_Transient*)instance, Module1.ajvw()))
        {
            return new AIS_Axis((global::AIS_Axis*)instance);
        }

        if (Module1.ajbs((global::Standard_Transient*)instance, Module1.ajvv()))
        {
            return new AIS_CameraFrustum((global::AIS_CameraFrustum*)instance);
        }

        if (Module1.ajbs((global::Standard_Transient*)instance, Module1.ajvu()))
        {
            return new AIS_Circle((global::AIS_Circle*)instance);
        }

        if (Module1.ajbs((global::Standard_Transient*)instance, Module1.ajvt()))
        {
            // The only branch that delegates instead of constructing directly, letting
            // AIS_Shape.CreateDowncasted pick a narrower wrapper.
            return AIS_Shape.CreateDowncasted((global::AIS_Shape*)instance);
        }

        if (Module1.ajbs((global::Standard_Transient*)instance, Module1.ajvs()))
        {
            return new AIS_ColorScale((global::AIS_ColorScale*)instance);
        }

        if (Module1.ajbs((global::Standard_Transient*)instance, Module1.ajvr()))
        {
            return new AIS_ConnectedInteractive((global::AIS_ConnectedInteractive*)instance);
        }

        if (Module1.ajbs((global::Standard_Transient*)instance, Module1.ajvq()))
        {
            return new AIS_LightSource((global::AIS_LightSource*)instance);
        }

        if (Module1.ajbs((global::Standard_Transient*)instance, Module1.ajvp()))
        {
            return new AIS_Line((global::AIS_Line*)instance);
        }

        if (Module1.ajbs((global::Standard_Transient*)instance, Module1.ajvo()))
        {
            return new AIS_MediaPlayer((global::AIS_MediaPlayer*)instance);
        }

        if (Module1.ajbs((global::Standard_Transient*)instance, Module1.ajvn()))
        {
            return new AIS_MultipleConnectedInteractive((global::AIS_MultipleConnectedInteractive*)instance);
        }

        if (Module1.ajbs((global::Standard_Transient*)instance, Module1.ajvm()))
        {
            return new AIS_Plane((global::AIS_Plane*)instance);
        }

        if (Module1.ajbs((global::Standard_Transient*)instance, Module1.ajvl()))
        {
            return new AIS_Point((global::AIS_Point*)instance);
        }

        if (Module1.ajbs((global::Standard_Transient*)instance, Module1.ajvk()))
        {
            return new AIS_PlaneTrihedron((global::AIS_PlaneTrihedron*)instance);
        }

        if (Module1.ajbs((global::Standard_Transient*)instance, Module1.ajvj()))
        {
            return new AIS_PointCloud((global::AIS_PointCloud*)instance);
        }

        if (Module1.ajbs((global::Standard_Transient*)instance, Module1.ajvi()))
        {
            return new AIS_RubberBand((global::AIS_RubberBand*)instance);
        }

        if (Module1.ajbs((global::Standard_Transient*)instance, Module1.ajvh()))
        {
            return new AIS_TextLabel((global::AIS_TextLabel*)instance);
        }

        if (Module1.ajbs((global::Standard_Transient*)instance, Module1.ajvg()))
        {
            return new AIS_Triangulation((global::AIS_Triangulation*)instance);
        }

        if (Module1.ajbs((global::Standard_Transient*)instance, Module1.ajvf()))
        {
            return new AIS_Trihedron((global::AIS_Trihedron*)instance);
        }

        if (Module1.ajbs((global::Standard_Transient*)instance, Module1.ajve()))
        {
            return new AIS_XRTrackedDevice((global::AIS_XRTrackedDevice*)instance);
        }

        if (Module1.ajbs((global::Standard_Transient*)instance, Module1.ajvd()))
        {
            return new AIS_ViewCube((global::AIS_ViewCube*)instance);
        }

        // The fallback when no test matched: the pointer is wrapped as the base interactive type.
        return new AIS_InteractiveObject(instance);
    }
}

/// <summary>
/// Animation wrapper whose timing fields are read and written directly in native memory; other
/// operations go to Module1 calls.
/// </summary>
public unsafe class AIS_Animation : Standard_Transient
{
    protected AIS_Animation() { }

    public enum AnimationState
    {
        Started,
        Stopped,
        Paused,
    }

    public AIS_Animation(global::AIS_Animation* nativeInstance)
        : base((global::Standard_Transient*)nativeInstance)
    {
    }

    public AIS_Animation(ref global::AIS_Animation nativeInstance)
        : base((global::Standard_Transient*)Unsafe.AsPointer(ref nativeInstance))
    {
    }

    public global::AIS_Animation* NativeInstance => (global::AIS_Animation*)_NativeInstance;

    public double StartPts()
    {
        // Returns the stored start value with no adjustment; SetStartPts writes it back unchecked.
        double myPtsStart = NativeInstance->myPtsStart;
        GC.KeepAlive(this);
        return myPtsStart;
    }

    public void SetStartPts(double thePtsStart)
    {
        NativeInstance->myPtsStart = thePtsStart;
        GC.KeepAlive(this);
    }

    public double Duration()
    {
        double result;
        // Returns the larger of own and parent duration. Own 2.0 with parent 5.0 gives 5.0, and
        // own 5.0 with parent 2.0 also gives 5.0. When the two are equal, myDuration is returned.
        if (NativeInstance->myDuration >= NativeInstance->myParentDuration)
        {
            result = NativeInstance->myDuration;
        }
        else
        {
            result = NativeInstance->myParentDuration;
        }

        GC.KeepAlive(this);
        return result;
    }

    public void UpdateTotalDuration()
    {
        Module1.ajvb((global::AIS_Animation*)_NativeInstance);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool HasOwnDuration()
    {
        int result;
        // The test is strictly positive: 0.0 and negative values count as no own duration, though
        // OwnDuration still returns them as stored.
        if (NativeInstance->myDuration > 0.0)
        {
            result = 1;
        }
        else
        {
            result = 0;
        }

        GC.KeepAlive(this);
        return result != 0;
    }

    public double OwnDuration()
    {
        double myDuration = NativeInstance->myDuration;
        GC.KeepAlive(this);
        return myDuration;
    }

    /// <summary>
    /// Stores the value unchecked. A zero or negative duration makes HasOwnDuration false, and
    /// Duration then returns myParentDuration whenever that is larger.
    /// </summary>
    public void SetOwnDuration(double theDuration)
    {
        NativeInstance->myDuration = theDuration;
        GC.KeepAlive(this);
    }

    public void Clear()
    {
        Module1.ajuz((global::AIS_Animation*)_NativeInstance);
        GC.KeepAlive(this);
    }

    public double ElapsedTime()
    {
        // Asks Module1.oml for the value instead of reading a field, unlike the other timing
        // getters.
        double result = Module1.oml((global::AIS_Animation*)_NativeInstance);
        GC.KeepAlive(this);
        return result;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsStopped()
    {
        int result;
        // Any nonzero myState gives true; this is a plain comparison with 0 and makes no native
        // call.
        if (NativeInstance->myState != 0)
        {
            result = 1;
        }
        else
        {
            result = 0;
        }

        GC.KeepAlive(this);
        return result != 0;
    }

    /// <summary>
    /// Uses the same first-match scheme as AIS_InteractiveObject.CreateDowncasted. The
    /// base-animation-object test runs first and hands over to
    /// AIS_BaseAnimationObject.CreateDowncasted, then the camera test runs. An unmatched pointer
    /// becomes a plain AIS_Animation, and null returns null.
    /// </summary>
    public static AIS_Animation CreateDowncasted(global::AIS_Animation* instance)
    {
        if (instance == null)
        {
            return null;
        }

        if (Module1.ajbs((global::Standard_Transient*)instance, Module1.ajut()))
        {
            return AIS_BaseAnimationObject.CreateDowncasted((global::AIS_BaseAnimationObject*)instance);
        }

        if (Module1.ajbs((global::Standard_Transient*)instance, Module1.ajus()))
        {
            return new AIS_AnimationCamera((global::AIS_AnimationCamera*)instance);
        }

        return new AIS_Animation(instance);
    }
}

/// <summary>
/// Reads and writes display mode and highlight flags on a native AIS_GlobalStatus. The setters
/// write fields directly and trigger no native call.
/// </summary>
public sealed unsafe class AIS_GlobalStatus : Standard_Transient
{
    public AIS_GlobalStatus(global::AIS_GlobalStatus* nativeInstance)
        : base((global::Standard_Transient*)nativeInstance)
    {
    }

    public AIS_GlobalStatus(ref global::AIS_GlobalStatus nativeInstance)
        : base((global::Standard_Transient*)Unsafe.AsPointer(ref nativeInstance))
    {
    }

    public global::AIS_GlobalStatus* NativeInstance => (global::AIS_GlobalStatus*)_NativeInstance;

    public int DisplayMode()
    {
        int myDM = NativeInstance->myDM;
        GC.KeepAlive(this);
        return myDM;
    }

    public void SetDisplayMode(int theMode)
    {
        NativeInstance->myDM = theMode;
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsHilighted()
    {
        // Any nonzero byte means highlighted; SetHilightStatus writes exactly 1 or 0.
        bool status = NativeInstance->status != 0;
        GC.KeepAlive(this);
        return status;
    }

    public void SetHilightStatus([MarshalAs(UnmanagedType.U1)] bool theStatus)
    {
        NativeInstance->status = (byte)(theStatus ? 1 : 0);
        GC.KeepAlive(this);
    }

    public void ClearSelectionModes()
    {
        Module1.olm((global::AIS_GlobalStatus*)_NativeInstance);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsSubIntensityOn()
    {
        // Same byte convention as the highlight flag: nonzero reads as on, and the setter stores 1
        // or 0.
        bool subintensity = NativeInstance->subintensity != 0;
        GC.KeepAlive(this);
        return subintensity;
    }

    public void SetSubIntensity([MarshalAs(UnmanagedType.U1)] bool theIsOn)
    {
        NativeInstance->subintensity = (byte)(theIsOn ? 1 : 0);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Runs no type tests and has no null check, so it never returns null and always builds an
    /// AIS_GlobalStatus.
    /// </summary>
    public static AIS_GlobalStatus CreateDowncasted(global::AIS_GlobalStatus* instance)
    {
        return new AIS_GlobalStatus(instance);
    }
}

/// <summary>
/// Read-only view of a native AIS_Selection's size, emptiness and iteration position.
/// </summary>
public sealed unsafe class AIS_Selection : Standard_Transient
{
    public AIS_Selection(global::AIS_Selection* nativeInstance)
        : base((global::Standard_Transient*)nativeInstance)
    {
    }

    public AIS_Selection(ref global::AIS_Selection nativeInstance)
        : base((global::Standard_Transient*)Unsafe.AsPointer(ref nativeInstance))
    {
    }

    public new global::AIS_Selection* NativeInstance => (global::AIS_Selection*)_NativeInstance;

    public int Extent()
    {
        // Returns the stored count with no native call; IsEmpty does not consult it.
        int result = NativeInstance->myExtent;
        GC.KeepAlive(this);
        return result;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsEmpty()
    {
        // Empty means no first element; this reads myFirst only.
        bool result = NativeInstance->myFirst == null;
        GC.KeepAlive(this);
        return result;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool More()
    {
        int result;
        // True while myCurrent is non-null; nothing in this class moves myCurrent.
        if (NativeInstance->myCurrent == null)
        {
            result = 0;
        }
        else
        {
            result = 1;
        }

        GC.KeepAlive(this);
        return result != 0;
    }

    public static AIS_Selection CreateDowncasted(global::AIS_Selection* instance)
    {
        // Wraps without a null check, so null input still gives a wrapper object.
        return new AIS_Selection(instance);
    }
}

public unsafe partial class AIS_BaseAnimationObject : AIS_Animation
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe AIS_BaseAnimationObject(global::AIS_BaseAnimationObject* nativeInstance) : base((global::AIS_Animation*)nativeInstance)
    {
    }

    public new global::AIS_BaseAnimationObject* NativeInstance => (global::AIS_BaseAnimationObject*)_NativeInstance;

    /// <summary>
    /// Null gives null. Otherwise the axis-rotation test runs before the object-animation test, the
    /// first match picks the wrapper, and an unmatched pointer gets the base wrapper.
    /// </summary>
    public static AIS_BaseAnimationObject CreateDowncasted(global::AIS_BaseAnimationObject* instance)
    {
        if (instance == null)
        {
            return null;
        }

        if (Module1.ajbs((global::Standard_Transient*)instance, Module1.ajup()))
        {
            return new AIS_AnimationAxisRotation((global::AIS_AnimationAxisRotation*)instance);
        }

        if (Module1.ajbs((global::Standard_Transient*)instance, Module1.ajuo()))
        {
            return new AIS_AnimationObject((global::AIS_AnimationObject*)instance);
        }

        return new AIS_BaseAnimationObject(instance);
    }
}

public sealed unsafe partial class AIS_AttributeFilter : SelectMgr_Filter
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe AIS_AttributeFilter(global::AIS_AttributeFilter* nativeInstance) : base((global::SelectMgr_Filter*)nativeInstance)
    {
    }

    public new global::AIS_AttributeFilter* NativeInstance => (global::AIS_AttributeFilter*)_NativeInstance;

    [return: MarshalAs(UnmanagedType.U1)]
    public bool HasColor()
    {
        // HasColor and HasWidth report only the "to be used" flags, not whether a color or width
        // value was ever stored.
        bool result = NativeInstance->myColorToBeUsed != 0;
        GC.KeepAlive(this);
        return result;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool HasWidth()
    {
        bool result = NativeInstance->myWidthToBeUsed != 0;
        GC.KeepAlive(this);
        return result;
    }

    /// <summary>
    /// Stores the color and raises myColorToBeUsed, so HasColor turns true.
    /// </summary>
    public void SetColor(Quantity_NameOfColor theCol)
    {
        global::AIS_AttributeFilter* nativeInstance = NativeInstance;
        nativeInstance->myColor = theCol;
        nativeInstance->myColorToBeUsed = 1;
        GC.KeepAlive(this);
    }

    public void SetWidth(double theWidth)
    {
        global::AIS_AttributeFilter* nativeInstance = NativeInstance;
        // Stores the width unchecked and raises myWidthToBeUsed, so HasWidth turns true.
        nativeInstance->myWidth = theWidth;
        nativeInstance->myWidthToBeUsed = 1;
        GC.KeepAlive(this);
    }

    public void UnsetColor()
    {
        // Clears only the flag and leaves myColor as stored; HasColor reports false until the next
        // SetColor.
        NativeInstance->myColorToBeUsed = 0;
        GC.KeepAlive(this);
    }

    public void UnsetWidth()
    {
        // Clears only the flag and leaves myWidth as stored; HasWidth reports false until the next
        // SetWidth.
        NativeInstance->myWidthToBeUsed = 0;
        GC.KeepAlive(this);
    }

    public static AIS_AttributeFilter CreateDowncasted(global::AIS_AttributeFilter* instance)
    {
        return new AIS_AttributeFilter(instance);
    }
}

public sealed unsafe partial class AIS_Axis : AIS_InteractiveObject
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe AIS_Axis(global::AIS_Axis* nativeInstance) : base((global::AIS_InteractiveObject*)nativeInstance)
    {
    }

    public new global::AIS_Axis* NativeInstance => (global::AIS_Axis*)_NativeInstance;

    public AIS_TypeOfAxis TypeOfAxis()
    {
        // Casts the stored int to AIS_TypeOfAxis without a range check; SetTypeOfAxis writes the
        // enum's int value back.
        var myTypeOfAxis = (AIS_TypeOfAxis)NativeInstance->myTypeOfAxis;
        GC.KeepAlive(this);
        return myTypeOfAxis;
    }

    public void SetTypeOfAxis(AIS_TypeOfAxis theTypeAxis)
    {
        NativeInstance->myTypeOfAxis = (int)theTypeAxis;
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsXYZAxis()
    {
        // Any nonzero byte means true; no setter for this field exists in this class.
        bool isXYZAxis = NativeInstance->isXYZAxis != 0;
        GC.KeepAlive(this);
        return isXYZAxis;
    }

    public static AIS_Axis CreateDowncasted(global::AIS_Axis* instance)
    {
        return new AIS_Axis(instance);
    }
}

public sealed unsafe partial class AIS_BadEdgeFilter : SelectMgr_Filter
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe AIS_BadEdgeFilter(global::AIS_BadEdgeFilter* nativeInstance) : base((global::SelectMgr_Filter*)nativeInstance)
    {
    }

    public new global::AIS_BadEdgeFilter* NativeInstance => (global::AIS_BadEdgeFilter*)_NativeInstance;

    public void SetContour(int Index)
    {
        // Forwards the index to Module1.ajud as given; no range check happens here.
        Module1.ajud((global::AIS_BadEdgeFilter*)_NativeInstance, Index);
        GC.KeepAlive(this);
    }

    public void AddEdge(TopoDS_Edge anEdge, int Index)
    {
        // Reads anEdge.NativeInstance before the call, so anEdge must not be null.
        Module1.ajuc((global::AIS_BadEdgeFilter*)_NativeInstance, anEdge.NativeInstance, Index);
        GC.KeepAlive(this);
    }

    public void RemoveEdges(int Index)
    {
        // Forwards the index to Module1.ajub as given, with no range check here.
        Module1.ajub((global::AIS_BadEdgeFilter*)_NativeInstance, Index);
        GC.KeepAlive(this);
    }

    public static AIS_BadEdgeFilter CreateDowncasted(global::AIS_BadEdgeFilter* instance)
    {
        return new AIS_BadEdgeFilter(instance);
    }
}

public sealed unsafe partial class AIS_C0RegularityFilter : SelectMgr_Filter
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe AIS_C0RegularityFilter(global::AIS_C0RegularityFilter* nativeInstance) : base((global::SelectMgr_Filter*)nativeInstance)
    {
    }

    public new global::AIS_C0RegularityFilter* NativeInstance => (global::AIS_C0RegularityFilter*)_NativeInstance;

    public static AIS_C0RegularityFilter CreateDowncasted(global::AIS_C0RegularityFilter* instance)
    {
        return new AIS_C0RegularityFilter(instance);
    }
}

public sealed unsafe partial class AIS_CameraFrustum : AIS_InteractiveObject
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe AIS_CameraFrustum(global::AIS_CameraFrustum* nativeInstance) : base((global::AIS_InteractiveObject*)nativeInstance)
    {
    }

    public enum SelectionMode
    {
        /// <summary>
        /// Takes the value 0 by declaration order; Volume follows as 1.
        /// </summary>
        Edges,
        Volume,
    }

    public new global::AIS_CameraFrustum* NativeInstance => (global::AIS_CameraFrustum*)_NativeInstance;

    public static AIS_CameraFrustum CreateDowncasted(global::AIS_CameraFrustum* instance)
    {
        return new AIS_CameraFrustum(instance);
    }
}

public sealed unsafe partial class AIS_Circle : AIS_InteractiveObject
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe AIS_Circle(global::AIS_Circle* nativeInstance) : base((global::AIS_InteractiveObject*)nativeInstance)
    {
    }

    public new global::AIS_Circle* NativeInstance => (global::AIS_Circle*)_NativeInstance;

    public void SetFirstParam(double theU)
    {
        global::AIS_Circle* nativeInstance = NativeInstance;
        // Each parameter setter also raises myIsUVSet, so setting either end marks the pair as
        // set. Nothing in this class clears that flag.
        nativeInstance->myUFirst = theU;
        nativeInstance->myIsUVSet = 1;
        GC.KeepAlive(this);
    }

    public void SetLastParam(double theU)
    {
        global::AIS_Circle* nativeInstance = NativeInstance;
        nativeInstance->myULast = theU;
        nativeInstance->myIsUVSet = 1;
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsFilledCircleSens()
    {
        // Any nonzero byte reads as true; the setter below stores 1 or 0.
        var result = NativeInstance->myIsFilledCircleSens != 0;
        GC.KeepAlive(this);
        return result;
    }

    public void SetFilledCircleSens([MarshalAs(UnmanagedType.U1)] bool theIsFilledCircleSens)
    {
        NativeInstance->myIsFilledCircleSens = (byte)(theIsFilledCircleSens ? 1 : 0);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Wraps without a null check or type test, so it never returns null.
    /// </summary>
    public static AIS_Circle CreateDowncasted(global::AIS_Circle* instance)
    {
        return new AIS_Circle(instance);
    }
}
