/*
 * Manages a native collection iterator pointer and defines DeleteInstance itself, freeing the
 * pointer with NativeMethods.delete. The finalizer and Dispose both route through
 * ReleaseNativeInstance, which deletes only when _DeleteOnFinalize is set. Equality compares the
 * wrapped pointers.
 */
using System;

namespace TELVIBEX.Occt;

public abstract unsafe class NativeCollectionIteratorBase : IDisposable
{
    protected NativeCollection2.Iterator* _NativeInstance;
    protected bool _DeleteOnFinalize = true;

    /// <summary>
    /// The null check and the reset make a second call do nothing; derived types may override this.
    /// </summary>
    protected virtual void DeleteInstance()
    {
        var instance = _NativeInstance;
        if (instance != null)
        {
            NativeMethods.delete(instance, 8u);
            _NativeInstance = null;
        }
    }

    public NativeCollectionIteratorBase(NativeCollection2.Iterator* instance, bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    /// <summary>
    /// Skips both assignments: the pointer stays null and _DeleteOnFinalize keeps its initial value
    /// of true.
    /// </summary>
    public NativeCollectionIteratorBase(InitMode init)
    {
    }

    ~NativeCollectionIteratorBase()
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
            return _NativeInstance == ((NativeCollectionIteratorBase)obj)._NativeInstance;
        }
        return false;
    }

    public override int GetHashCode()
    {
        // The pointer is the whole identity, so the hash agrees with Equals.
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
