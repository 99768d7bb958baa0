/*
 * Manages the lifetime of a native TCollection pointer held by a managed wrapper. The constructor
 * records the pointer and whether the wrapper owns it. Dispose and the finalizer both go through
 * ReleaseNative, which calls DeleteInstance only for an owned, non-null pointer and then clears
 * the field. A null pointer doubles as the disposed state, so a second release does nothing.
 * Equality and hashing go by pointer identity, not by the contents.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public abstract class DisposableNativeBase : IDisposable
{
    public enum InitMode
    {
        Uninitialized = 0
    }

    /// <summary>
    /// Null means disposed or never set; IsDisposed, Equals and ReleaseNative all key off this.
    /// </summary>
    protected unsafe global::TCollection* _NativeInstance;

    /// <summary>
    /// When false, the wrapper only borrows the native object, and releasing it just forgets the
    /// pointer.
    /// </summary>
    protected bool _DeleteOnFinalize;

    /// <summary>
    /// Clears the field after the delete so a later ReleaseNative or Dispose sees null and cannot
    /// delete twice.
    /// </summary>
    protected virtual unsafe void DeleteInstance()
    {
        global::TCollection* nativeInstance_ = _NativeInstance;
        if (_NativeInstance != null)
            Module1.aiop(nativeInstance_);
        _NativeInstance = null;
    }

    public unsafe DisposableNativeBase(global::TCollection* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    ~DisposableNativeBase()
    {
        ReleaseNative();
    }

    /// <summary>
    /// The pointer is nulled on both branches, so IsDisposed turns true after Dispose even for a
    /// borrowed pointer that was never deleted.
    /// </summary>
    private unsafe void ReleaseNative()
    {
        if (_NativeInstance == null || !_DeleteOnFinalize)
        {
            _NativeInstance = null;
            return;
        }
        DeleteInstance();
        _NativeInstance = null;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDisposed()
    {
        return _NativeInstance == null;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public override unsafe bool Equals(object obj)
    {
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return _NativeInstance == ((global::TELVIBEX.Occt.DisposableNativeBase)obj)._NativeInstance;
        }

        return false;
    }

    /// <summary>
    /// The hash is the native address cast to int, which matches the pointer-identity Equals.
    /// </summary>
    public override unsafe int GetHashCode()
    {
        return (int)_NativeInstance;
    }

    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        ReleaseNative();
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        // Suppression comes after the release, so the finalizer never runs a second, redundant
        // ReleaseNative.
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Leaves the pointer null, so IsDisposed reports true until a derived type sets
    /// _NativeInstance.
    /// </summary>
    public unsafe DisposableNativeBase(InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }
}
