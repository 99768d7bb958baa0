/*
 * Base for wrappers around NativeTable.Iterator pointers; it defines DeleteInstance to free the
 * iterator with NativeMethods.delete. The pointer is released from Dispose or from the finalizer,
 * and deleted only when owned. It is then set to null, so IsDisposed reports true and repeat
 * releases do nothing.
 */
using System;

namespace TELVIBEX.Occt;

public abstract unsafe class NativeTableIteratorBase : IDisposable
{
    protected NativeTable.Iterator* _NativeInstance;
    protected bool _DeleteOnFinalize = true;

    protected virtual void DeleteInstance()
    {
        var instance = _NativeInstance;
        if (instance != null)
        {
            NativeMethods.delete(instance, 8u);
            _NativeInstance = null;
        }
    }

    /// <summary>
    /// Passing deleteOnFinalize as false leaves an iterator owned elsewhere intact; release then
    /// only drops the reference.
    /// </summary>
    public NativeTableIteratorBase(NativeTable.Iterator* instance, bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    public NativeTableIteratorBase(InitMode init)
    {
    }

    ~NativeTableIteratorBase()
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
        // IsInstanceOfType returns false for null, so a null obj is unequal.
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return _NativeInstance == ((NativeTableIteratorBase)obj)._NativeInstance;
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
