/*
 * Holds an Extrema_POnSurf pointer in a disposable base with an ownership flag. Releasing an owned
 * handle calls Module1.aiop, and the field is cleared on every release path. Extrema_POnSurf is
 * not sealed: Extrema_POnSurfParams derives from it and reuses the same stored pointer.
 */
using System;

namespace TELVIBEX.Occt;
public abstract unsafe class PointOnSurfaceBase : IDisposable
{

    protected global::Extrema_POnSurf* _NativeInstance;
    protected bool _DeleteOnFinalize;

    public PointOnSurfaceBase(global::Extrema_POnSurf* instance, bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    public PointOnSurfaceBase(InitMode init)
    {
        _NativeInstance = null;
        // No native object yet, but marked as owning, so a pointer later placed in the protected
        // field would be freed on release.
        _DeleteOnFinalize = true;
    }

    ~PointOnSurfaceBase()
    {
        Dispose(false);
    }

    protected virtual void DeleteInstance()
    {
        global::Extrema_POnSurf* nativePtr = _NativeInstance;
        if (nativePtr != null)
        {
            // Runs only when the handle owns the pointer, because ReleaseNative checks
            // _DeleteOnFinalize first.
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
            // obj must be of this handle's runtime type, so a base instance compared with a
            // derived one can differ depending on which side calls Equals.
            return _NativeInstance == ((PointOnSurfaceBase)obj)._NativeInstance;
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

public unsafe class Extrema_POnSurf : PointOnSurfaceBase
{

    /// <summary>
    /// Borrowing constructor: Value in Extrema_SequenceOfPOnSurf uses it, so item wrappers never
    /// free sequence storage.
    /// </summary>
    public Extrema_POnSurf(global::Extrema_POnSurf* nativeInstance) : base(nativeInstance, false)
    {
    }

    public Extrema_POnSurf(global::Extrema_POnSurf* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
    {
    }

    public global::Extrema_POnSurf* NativeInstance
    {
        get
        {
            return _NativeInstance;
        }
    }

}
