/*
 * Owns or borrows a NativeCollection2 pointer, according to the flag given at construction.
 * Explicit Dispose and the finalizer share one release path: it deletes the native object only
 * when owned and then clears the pointer, so a second release does nothing. Equals and GetHashCode
 * both key on the pointer value.
 */
using System;

namespace TELVIBEX.Occt;

public abstract unsafe partial class NativeCollectionBase2 : IDisposable
{
    protected NativeCollection2* _NativeInstance;
    protected bool _DeleteOnFinalize = true;

    public NativeCollectionBase2(NativeCollection2* instance, bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    public NativeCollectionBase2(InitMode init)
    {
    }

    ~NativeCollectionBase2()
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
        // obj must be of this wrapper's runtime type or a type derived from it; anything else,
        // null included, is unequal.
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return _NativeInstance == ((NativeCollectionBase2)obj)._NativeInstance;
        }
        return false;
    }

    public override int GetHashCode()
    {
        // Truncates the pointer to 32 bits, so wrappers that are equal always share a hash code.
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
