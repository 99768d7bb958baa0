/*
 * Holds a native Extrema_ECC pointer in a disposable handle that may or may not own it. Dispose
 * and the finalizer both reach ReleaseNative. ReleaseNative calls DeleteInstance only when the
 * handle owns the pointer, then clears the field, so a second release finds null and does nothing.
 */
using System;

namespace TELVIBEX.Occt;
public abstract unsafe class EccHandleBase : IDisposable
{

    protected global::Extrema_ECC* _NativeInstance;
    /// <summary>
    /// When false the pointer is only borrowed: releasing the handle forgets the pointer but leaves
    /// the native object in place.
    /// </summary>
    protected bool _DeleteOnFinalize;

    public EccHandleBase(global::Extrema_ECC* instance, bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    public EccHandleBase(InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }

    ~EccHandleBase()
    {
        Dispose(false);
    }

    protected virtual void DeleteInstance()
    {
        global::Extrema_ECC* nativePtr = _NativeInstance;
        if (nativePtr != null)
        {
            // Module1.rij runs before Module1.aiop on the same pointer, and the field is cleared
            // afterwards so no later call reaches the released object.
            Module1.rij(nativePtr);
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
            return _NativeInstance == ((EccHandleBase)obj)._NativeInstance;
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
