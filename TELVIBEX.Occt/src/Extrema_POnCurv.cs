/*
 * Holds an Extrema_POnCurv pointer in a disposable base that frees it through Module1.aiop only
 * when the handle owns it. The sealed subclass adds Parameter, which reads the leading double of
 * the native object directly from memory without a native call. Parameter therefore needs a live,
 * non-null pointer and must be called before the handle is released.
 */
using System;

namespace TELVIBEX.Occt;
public abstract unsafe class PointOnCurveBase : IDisposable
{

    protected global::Extrema_POnCurv* _NativeInstance;
    protected bool _DeleteOnFinalize;

    public PointOnCurveBase(global::Extrema_POnCurv* instance, bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    public PointOnCurveBase(InitMode init)
    {
        _NativeInstance = null;
        // Starts with no pointer yet marked as owning, so a pointer assigned later through the
        // protected field would be freed on release.
        _DeleteOnFinalize = true;
    }

    ~PointOnCurveBase()
    {
        Dispose(false);
    }

    protected virtual void DeleteInstance()
    {
        global::Extrema_POnCurv* nativePtr = _NativeInstance;
        if (nativePtr != null)
        {
            Module1.aiop(nativePtr);
            // The field is cleared right after freeing so that the caller ReleaseNative and any
            // later IsDisposed check see null.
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
            // The cast cannot fail, because IsInstanceOfType already confirmed obj is of this
            // runtime type.
            return _NativeInstance == ((PointOnCurveBase)obj)._NativeInstance;
        }
        return false;
    }

    public override int GetHashCode()
    {
        return (int)_NativeInstance;
    }

    protected virtual void Dispose(bool disposing)
    {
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

public unsafe sealed class Extrema_POnCurv : PointOnCurveBase
{

    public Extrema_POnCurv(global::Extrema_POnCurv* nativeInstance) : base(nativeInstance, false)
    {
    }

    public Extrema_POnCurv(global::Extrema_POnCurv* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
    {
    }

    public global::Extrema_POnCurv* NativeInstance
    {
        get
        {
            return _NativeInstance;
        }
    }

    public double Parameter()
    {
        // Reads the double at the native object's start address. A released handle has a null
        // pointer here, so the read would fault.
        double ret = *(double*)_NativeInstance;
        // KeepAlive holds this wrapper until the read completes, so the finalizer cannot free an
        // owned native object during the read.
        GC.KeepAlive(this);
        return ret;
    }

}
