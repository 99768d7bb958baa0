/*
 * Wraps raw pointers to a native transient map and to its iterator in disposable managed objects.
 * Each wrapper holds the pointer plus a flag saying whether releasing the wrapper should also
 * delete the native object. Dispose and the finalizer both go through one release step, which
 * deletes only when the flag is set and then clears the pointer. Equality and hashing use the
 * native address, so two wrappers around the same native object compare equal.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public abstract unsafe partial class NativeTransientMapBase : IDisposable
{
    /// <summary>
    /// Native object this wrapper stands for; it is null once released or when built with InitMode,
    /// and IsDisposed reports exactly that.
    /// </summary>
    protected NativeTransientMap* _NativeInstance;
    /// <summary>
    /// When true, releasing the wrapper deletes the native object; when false, the native side
    /// keeps ownership.
    /// </summary>
    protected bool _DeleteOnFinalize;

    public NativeTransientMapBase(NativeTransientMap* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }
    /// <summary>
    /// Only the first call does work: it leaves the pointer null, so later calls return early.
    /// </summary>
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
        // Passes only when obj is of this object's runtime type or a subtype of it; a null obj
        // fails and returns false.
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return _NativeInstance == ((NativeTransientMapBase)obj)._NativeInstance;
        }
        return false;
    }
    public override int GetHashCode()
    {
        // The hash is the native address cast to int, matching Equals, which compares addresses.
        return (int)_NativeInstance;
    }
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        ReleaseNativeInstance();
    }
    public void Dispose()
    {
        Dispose(disposing: true);
        // The release has already run, so the finalizer is skipped; if it ran anyway it would only
        // find a null pointer.
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }
    ~NativeTransientMapBase()
    {
        Dispose(disposing: false);
    }
    /// <summary>
    /// Leaves the wrapper without a native object, so IsDisposed returns true.
    /// </summary>
    public NativeTransientMapBase(InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }

    public enum InitMode
    {
        Uninitialized
    }
}

public abstract unsafe class NativeTransientMapIteratorBase : IDisposable
{
    protected NativeTransientMap.Iterator* _NativeInstance;
    protected bool _DeleteOnFinalize;

    protected virtual void DeleteInstance()
    {
        NativeTransientMap.Iterator* local__NativeInstance = _NativeInstance;
        if (local__NativeInstance != null)
        {
            // Frees the native iterator and nulls the field, so a repeated call does nothing.
            Module1.delete((void*)local__NativeInstance, 16u);
            _NativeInstance = null;
        }
    }
    public NativeTransientMapIteratorBase(NativeTransientMap.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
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
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return _NativeInstance == ((NativeTransientMapIteratorBase)obj)._NativeInstance;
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
    ~NativeTransientMapIteratorBase()
    {
        Dispose(disposing: false);
    }
    public NativeTransientMapIteratorBase(InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }

    public enum InitMode
    {
        Uninitialized
    }
}
