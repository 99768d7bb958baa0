/*
 * Gives managed code an owning or borrowing handle to a native Bnd_OBB. NativeOBBBase holds the
 * pointer and an ownership flag. Dispose and the finalizer share one release path, which deletes
 * through Module1.aiop only when the flag is set and then clears the pointer, so a second release
 * does nothing. Bnd_OBB reads three doubles and a byte directly from native memory at fixed
 * offsets, and passes rebuilding, voiding, enlarging and the box-to-box tests to Module1.
 */
using System;
using System.Runtime.InteropServices;


namespace TELVIBEX.Occt
{
public abstract class NativeOBBBase : IDisposable
{
    public enum InitMode
    {
        Uninitialized,
    }
    /// <summary>
    /// Null means never attached or already released. Because the field is private protected,
    /// Bnd_OBB can read another box's pointer through it.
    /// </summary>
    private protected unsafe global::Bnd_OBB* _NativeInstance;

    protected bool _DeleteOnFinalize;

    /// <summary>
    /// Clears the pointer after deletion so no later path deletes it again.
    /// </summary>
    protected virtual unsafe void DeleteInstance()
    {
        var base0 = _NativeInstance;
        if (base0 != null)
        {
            Module1.aiop(base0);
            _NativeInstance = null;
        }
    }

    /// <summary>
    /// deleteOnFinalize decides whether releasing this wrapper also deletes the native object; the
    /// first two assignments are overwritten at once.
    /// </summary>
    internal unsafe NativeOBBBase(global::Bnd_OBB* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    ~NativeOBBBase()
    {
        Finalizer();
    }

    /// <summary>
    /// Used by both the finalizer and Dispose. A held pointer is deleted only when owned and is
    /// dropped in every case, so a borrowed object stays alive and IsDisposed turns true.
    /// </summary>
    private unsafe void Finalizer()
    {
        if (this == null || _NativeInstance == null)
        {
        }
        else
        {
            if (_DeleteOnFinalize)
            {
                DeleteInstance();
            }

            _NativeInstance = null;
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDisposed()
    {
        return this == null || _NativeInstance == null;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public override unsafe bool Equals(object obj)
    {
        // obj qualifies when it has this wrapper's runtime type or a type derived from it.
        // Equality is then identity of the native pointer, whoever owns it.
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return (byte)(_NativeInstance == ((NativeOBBBase)obj)._NativeInstance ? 1 : 0) != 0;
        }

        return false;
    }

    public override unsafe int GetHashCode()
    {
        // Built from the pointer alone, so wrappers that Equals treats as equal share a hash code.
        return (int)_NativeInstance;
    }

    /// <summary>
    /// disposing is ignored; explicit disposal and finalization release in the same way.
    /// </summary>
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        Finalizer();
    }

    public void Dispose()
    {
        Dispose(true);
        // The release has already run, so the finalizer is skipped.
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Creates a wrapper with no native object yet; IsDisposed stays true until a pointer is set,
    /// and ownership defaults to true.
    /// </summary>
    public unsafe NativeOBBBase(InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }
}

public sealed partial class Bnd_OBB : NativeOBBBase
{
    /// <summary>
    /// Borrows the pointer; releasing this wrapper never deletes it.
    /// </summary>
    internal unsafe Bnd_OBB(global::Bnd_OBB* nativeInstance) : base(nativeInstance, false)
    {
    }

    internal unsafe Bnd_OBB(global::Bnd_OBB* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool ownNativeInstance) : base(nativeInstance, ownNativeInstance)
    {
    }

    internal unsafe global::Bnd_OBB* NativeInstance
    {
        get
        {
            return _NativeInstance;
        }
    }

    public unsafe void ReBuild(TColgp_Array1OfPnt theListOfPoints)
    {
        // Without tolerances, null is passed for the tolerance list and false for the optimal
        // flag.
        Module1.akhl(_NativeInstance, theListOfPoints.NativeInstance, null, false);
        GC.KeepAlive(this);
    }

    public unsafe void ReBuild(TColgp_Array1OfPnt theListOfPoints, TColStd_Array1OfReal theListOfTolerances)
    {
        Module1.akhl(_NativeInstance, theListOfPoints.NativeInstance, theListOfTolerances.NativeInstance, false);
        GC.KeepAlive(this);
    }

    public unsafe void ReBuild(TColgp_Array1OfPnt theListOfPoints, TColStd_Array1OfReal theListOfTolerances, [MarshalAs(UnmanagedType.U1)] bool theIsOptimal)
    {
        Module1.akhl(_NativeInstance, theListOfPoints.NativeInstance, theListOfTolerances.NativeInstance, theIsOptimal);
        GC.KeepAlive(this);
    }

    public unsafe double XHSize()
    {
        // XHSize, YHSize and ZHSize read the doubles at offsets 96, 104 and 112 directly, with no
        // native call.
        var ret10 = *(double*)((long)_NativeInstance + 96L);
        GC.KeepAlive(this);
        return ret10;
    }

    public unsafe double YHSize()
    {
        var ret10 = *(double*)((long)_NativeInstance + 104L);
        GC.KeepAlive(this);
        return ret10;
    }

    public unsafe double ZHSize()
    {
        var ret10 = *(double*)((long)_NativeInstance + 112L);
        GC.KeepAlive(this);
        return ret10;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsVoid()
    {
        var ret10 = Module1.ppx(_NativeInstance);
        GC.KeepAlive(this);
        return ret10;
    }

    public unsafe void SetVoid()
    {
        Module1.ppw(_NativeInstance);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsAABox()
    {
        // A nonzero byte at offset 120 counts as true.
        var ret10 = *(byte*)((long)_NativeInstance + 120L) != 0;
        GC.KeepAlive(this);
        return ret10;
    }

    public unsafe void Enlarge(double theGapAdd)
    {
        Module1.ppt(_NativeInstance, theGapAdd);
        GC.KeepAlive(this);
    }

    public unsafe double SquareExtent()
    {
        var ret10 = Module1.ppl(_NativeInstance);
        GC.KeepAlive(this);
        return ret10;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsOut(Bnd_OBB theOther)
    {
        // theOther's pointer is read directly, so theOther must not be null.
        global::Bnd_OBB* otherInstance = theOther._NativeInstance;
        var ret10 = Module1.akhi(_NativeInstance, otherInstance);
        GC.KeepAlive(this);
        return ret10;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsCompletelyInside(Bnd_OBB theOther)
    {
        global::Bnd_OBB* otherInstance = theOther._NativeInstance;
        var ret10 = Module1.akhh(_NativeInstance, otherInstance);
        GC.KeepAlive(this);
        return ret10;
    }

    public unsafe void Add(Bnd_OBB theOther)
    {
        Module1.akhg(_NativeInstance, theOther._NativeInstance);
        GC.KeepAlive(this);
    }
}
}
