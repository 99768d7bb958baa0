/*
 * Owns or borrows a pointer to a native Graphic3d_CubeMapOrder and ties its lifetime to a managed
 * wrapper. A constructor stores the pointer. Dispose or the finalizer then runs
 * ReleaseUnmanagedResources, which frees the object through DeleteInstance only when
 * _DeleteOnFinalize is set, and then clears the pointer. Equality and hashing use the pointer, so
 * two wrappers around the same native object are equal.
 */
namespace TELVIBEX.Occt;
using System;
using static Module1;
    
public abstract class CubeMapOrderBase : IDisposable
{
    public enum InitMode
    {
        Uninitialized = 0,
    }

    protected unsafe global::Graphic3d_CubeMapOrder* _NativeInstance;
    protected bool _DeleteOnFinalize;

    protected virtual unsafe void DeleteInstance()
    {
        var __this = _NativeInstance;
        if (__this != null)
        {
            delete((void*)__this, 8u);
            _NativeInstance = null;
        }
    }

    public unsafe CubeMapOrderBase(global::Graphic3d_CubeMapOrder* instance,
        bool deleteOnFinalize)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    public unsafe CubeMapOrderBase(InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }

    ~CubeMapOrderBase()
    {
        ReleaseUnmanagedResources();
    }

    private unsafe void ReleaseUnmanagedResources()
    {
        if (this is not null && _NativeInstance != null)
        {
            if (_DeleteOnFinalize)
                DeleteInstance();
            // Cleared even when the pointer is not owned, so a later Dispose or finalizer run does
            // nothing and IsDisposed reports true.
            _NativeInstance = null;
        }
    }

    public unsafe bool IsDisposed()
    {
        return this is null || _NativeInstance == null ? true : false;
    }

    public override unsafe bool Equals(object obj)
    {
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return _NativeInstance == ((CubeMapOrderBase)obj)._NativeInstance
                ? true
                : false;
        }

        return false;
    }

    public override unsafe int GetHashCode()
    {
        return (int)_NativeInstance;
    }

    protected virtual void Dispose(bool disposing)
    {
        ReleaseUnmanagedResources();
    }

    public void Dispose()
    {
        Dispose(true);
        // Keeps the finalizer from running the release path again after Dispose has already done
        // so.
        System.GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }
}
