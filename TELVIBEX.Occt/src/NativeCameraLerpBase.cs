/*
 * Ties the lifetime of a NativeCameraLerp pointer to a managed object. Dispose and the finalizer
 * both go through ReleaseNativeInstance, which calls DeleteInstance only when the wrapper owns the
 * pointer and then nulls it, so later calls do nothing. Equality and hashing use the pointer, so
 * two wrappers over one native object are equal.
 */
using System;

namespace TELVIBEX.Occt;

public abstract unsafe partial class NativeCameraLerpBase : IDisposable
{
    protected NativeCameraLerp* _NativeInstance;
    protected bool _DeleteOnFinalize = true;

    public NativeCameraLerpBase(NativeCameraLerp* instance, bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    /// <summary>
    /// Leaves the pointer null, so this instance reports IsDisposed as true and releasing it does
    /// nothing.
    /// </summary>
    public NativeCameraLerpBase(InitMode init)
    {
    }

    ~NativeCameraLerpBase()
    {
        Dispose(false);
    }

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

    public bool IsDisposed()
    {
        return _NativeInstance == null;
    }

    public override bool Equals(object obj)
    {
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return _NativeInstance == ((NativeCameraLerpBase)obj)._NativeInstance;
        }
        return false;
    }

    public override int GetHashCode()
    {
        return (int)(nint)_NativeInstance;
    }

    protected virtual void Dispose(bool disposing)
    {
        ReleaseNativeInstance();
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
