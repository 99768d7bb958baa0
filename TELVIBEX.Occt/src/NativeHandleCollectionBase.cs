/*
 * Wraps a raw pointer to a native handle collection in a disposable object that records whether it
 * owns the native side. Dispose and the finalizer share one release step, which deletes only owned
 * collections and then nulls the pointer. Equality and hashing use the native address.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public abstract unsafe partial class NativeHandleCollectionBase : IDisposable
{
    /// <summary>
    /// Null after release or when built with InitMode.Uninitialized.
    /// </summary>
    protected NativeHandleCollection* _NativeInstance;
    protected bool _DeleteOnFinalize;

    public NativeHandleCollectionBase(NativeHandleCollection* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }
    private void ReleaseNativeInstance()
    {
        if (this == null || _NativeInstance == null)
        {
            return;
        }
        if (_DeleteOnFinalize)
        {
            // Only owning wrappers delete; non-owning ones just drop the pointer.
            DeleteInstance();
        }
        _NativeInstance = null;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsDisposed()
    {
        return this == null || _NativeInstance == null;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public override bool Equals(object? obj)
    {
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return _NativeInstance == ((NativeHandleCollectionBase)obj)._NativeInstance;
        }
        return false;
    }
    public override int GetHashCode()
    {
        return (int)_NativeInstance;
    }
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        ReleaseNativeInstance();
    }
    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
        // Keeps this wrapper reachable until Dispose has finished its work.
        GC.KeepAlive(this);
    }
    ~NativeHandleCollectionBase()
    {
        Dispose(disposing: false);
    }
    public NativeHandleCollectionBase(InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }

    public enum InitMode
    {
        Uninitialized
    }
}
