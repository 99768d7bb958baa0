/*
 * Wraps a native integer-map iterator pointer in a disposable object that the
 * TColStd_DataMapOfStringInteger iterator derives from. Release goes through Dispose or the
 * finalizer. It frees the native iterator only when the wrapper owns it, then clears the pointer,
 * so repeated releases are harmless.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public abstract unsafe class NativeMapIteratorBase : IDisposable
{
    protected NativeIntegerOpaqueMap.Iterator* _NativeInstance;
    protected bool _DeleteOnFinalize;

    protected virtual void DeleteInstance()
    {
        NativeIntegerOpaqueMap.Iterator* local__NativeInstance = _NativeInstance;
        if (local__NativeInstance != null)
        {
            // Frees the native iterator, then nulls the field so later releases return early.
            Module1.delete((void*)local__NativeInstance, 16u);
            _NativeInstance = null;
        }
    }
    /// <summary>
    /// Example: with deleteOnFinalize false, which both TColStd_DataMapOfStringInteger iterator
    /// constructors pass, Dispose clears the pointer without freeing anything.
    /// </summary>
    public NativeMapIteratorBase(NativeIntegerOpaqueMap.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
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
        // Requires obj to be this object's runtime type or a subtype of it, then compares native
        // addresses.
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return _NativeInstance == ((NativeMapIteratorBase)obj)._NativeInstance;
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
        GC.KeepAlive(this);
    }
    ~NativeMapIteratorBase()
    {
        Dispose(disposing: false);
    }
    /// <summary>
    /// Builds a wrapper with no native object, so IsDisposed is true.
    /// </summary>
    public NativeMapIteratorBase(InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }

    public enum InitMode
    {
        Uninitialized
    }
}
