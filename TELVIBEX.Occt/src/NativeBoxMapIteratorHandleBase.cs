/*
 * Owns or borrows a native NativeBoxMapHandle.Iterator pointer behind IDisposable and supplies its
 * own DeleteInstance for it. Dispose() or the finalizer calls Dispose(bool) and then
 * ReleaseNativeInstance, which frees owned iterators through Module1.delete and clears the
 * pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public abstract unsafe class NativeBoxMapIteratorHandleBase : IDisposable
{
    protected NativeBoxMapHandle.Iterator* _NativeInstance;
    protected bool _DeleteOnFinalize;

    /// <summary>
    /// Virtual so subclasses can replace how the iterator is freed; clearing the field here means a
    /// later call finds null and frees nothing twice.
    /// </summary>
    protected virtual void DeleteInstance()
    {
        NativeBoxMapHandle.Iterator* instance = _NativeInstance;
        if (instance != null)
        {
            Module1.delete((void*)instance, 16u);
            _NativeInstance = null;
        }
    }

    public NativeBoxMapIteratorHandleBase(NativeBoxMapHandle.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    public NativeBoxMapIteratorHandleBase(InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }

    public enum InitMode
    {
        Uninitialized = 0,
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

    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsDisposed()
    {
        return _NativeInstance == null;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public override bool Equals(object obj)
    {
        // A null obj, or one whose type is not this wrapper's runtime type or derived from it,
        // fails IsInstanceOfType and yields false. Otherwise the two wrappers are equal exactly
        // when they hold the same native address.
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return _NativeInstance == ((NativeBoxMapIteratorHandleBase)obj)._NativeInstance;
        }

        return false;
    }

    public override int GetHashCode()
    {
        return (int)_NativeInstance;
    }

    ~NativeBoxMapIteratorHandleBase()
    {
        Dispose(false);
    }

    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        ReleaseNativeInstance();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }
}
