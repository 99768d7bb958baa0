/*
 * Holds an Extrema_POnCurv2d pointer in a disposable base whose ownership flag decides whether
 * release frees the native object through Module1.aiop or just forgets it. The sealed wrapper
 * exposes the pointer and a Parameter reader that takes the first double stored at the native
 * address. Both Dispose and the finalizer end with the field set to null, so Parameter is only
 * meaningful before then.
 */
using System;

namespace TELVIBEX.Occt;
public abstract unsafe class PointOnCurve2dBase : IDisposable
{

    protected global::Extrema_POnCurv2d* _NativeInstance;
    protected bool _DeleteOnFinalize;

    public PointOnCurve2dBase(global::Extrema_POnCurv2d* instance, bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    public PointOnCurve2dBase(InitMode init)
    {
        _NativeInstance = null;
        // Uninitialized state: no native object, and ownership defaults to true for anything
        // assigned later.
        _DeleteOnFinalize = true;
    }

    ~PointOnCurve2dBase()
    {
        Dispose(false);
    }

    protected virtual void DeleteInstance()
    {
        // The pointer is copied to a local before it is freed, and the field is set to null
        // afterwards.
        global::Extrema_POnCurv2d* nativePtr = _NativeInstance;
        if (nativePtr != null)
        {
            Module1.aiop(nativePtr);
            _NativeInstance = null;
        }
    }

    private void ReleaseNative()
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

    public bool IsDisposed()
    {
        return _NativeInstance == null;
    }

    public override bool Equals(object obj)
    {
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            // Compares addresses, not contents: two wrappers around equal but separate native
            // objects are unequal.
            return _NativeInstance == ((PointOnCurve2dBase)obj)._NativeInstance;
        }
        return false;
    }

    public override int GetHashCode()
    {
        return (int)_NativeInstance;
    }

    protected virtual void Dispose(bool disposing)
    {
        // The disposing flag is ignored, so the explicit and finalizer paths release identically.
        ReleaseNative();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    public enum InitMode
    {
        Uninitialized = 0,
    }
}

public unsafe sealed class Extrema_POnCurv2d : PointOnCurve2dBase
{

    /// <summary>
    /// This overload passes false, so the wrapper borrows a native object owned elsewhere.
    /// </summary>
    public Extrema_POnCurv2d(global::Extrema_POnCurv2d* nativeInstance) : base(nativeInstance, false)
    {
    }

    public Extrema_POnCurv2d(global::Extrema_POnCurv2d* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
    {
    }

    public global::Extrema_POnCurv2d* NativeInstance
    {
        get
        {
            return _NativeInstance;
        }
    }

    public double Parameter()
    {
        // Dereferences the pointer as a double; valid only while the handle is not disposed.
        double ret = *(double*)_NativeInstance;
        GC.KeepAlive(this);
        return ret;
    }

}
