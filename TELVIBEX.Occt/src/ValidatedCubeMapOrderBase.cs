/*
 * Ties a native Graphic3d_ValidatedCubeMapOrder pointer to a managed wrapper. A constructor stores
 * the pointer with an ownership flag, and Dispose or the finalizer releases it once through
 * ReleaseUnmanagedResources. Owned pointers are freed by DeleteInstance; borrowed ones are only
 * forgotten. Equals compares pointers for objects of this runtime type or a subtype.
 */
namespace TELVIBEX.Occt;
using System;
using static Module1;
    
public abstract class ValidatedCubeMapOrderBase : IDisposable
{
    protected enum InitMode
    {
        Uninitialized = 0,
    }

    protected unsafe global::Graphic3d_ValidatedCubeMapOrder* _NativeInstance;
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

    public unsafe ValidatedCubeMapOrderBase(global::Graphic3d_ValidatedCubeMapOrder* instance,
        bool deleteOnFinalize)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    ~ValidatedCubeMapOrderBase()
    {
        ReleaseUnmanagedResources();
    }

    private unsafe void ReleaseUnmanagedResources()
    {
        if (this is not null && _NativeInstance != null)
        {
            if (_DeleteOnFinalize)
                DeleteInstance();
            // Nulling the pointer for borrowed objects too makes later release calls do nothing
            // and makes IsDisposed return true.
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
            return _NativeInstance == ((ValidatedCubeMapOrderBase)obj)._NativeInstance
                ? true
                : false;
        }

        return false;
    }

    public override unsafe int GetHashCode()
    {
        // Truncates the pointer to an int, so wrappers that Equals treats as equal share a hash
        // code.
        return (int)_NativeInstance;
    }

    protected virtual void Dispose(bool disposing)
    {
        ReleaseUnmanagedResources();
    }

    public void Dispose()
    {
        Dispose(true);
        System.GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }
}
