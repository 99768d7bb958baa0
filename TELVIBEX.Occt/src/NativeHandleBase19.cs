/*
 * Ties a native 3D vector array pointer to this object's lifetime: Dispose and the finalizer share
 * one release path that clears the pointer, so a second release does nothing and IsDisposed turns
 * true.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

/// <summary>
/// Disposable owner of a native 3D vector array instance.
/// </summary>
public abstract partial class NativeHandleBase19 : IDisposable
{
    protected unsafe NativeArray2OfVec* _NativeInstance;
    /// <summary>
    /// When false, release only forgets the pointer and skips DeleteInstance, for memory owned
    /// elsewhere.
    /// </summary>
    protected bool _DeleteOnFinalize = true;

    public unsafe NativeHandleBase19(NativeArray2OfVec* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    /// <summary>
    /// The pointer stays null, so IsDisposed reports true until a subclass stores one.
    /// </summary>
    public NativeHandleBase19(InitMode init)
    {
    }

    ~NativeHandleBase19()
    {
        Dispose(false);
    }

    private unsafe void ReleaseNativeInstance()
    {
        if (!IsDisposed())
        {
            if (_DeleteOnFinalize)
            {
                DeleteInstance();
            }

            _NativeInstance = null;
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDisposed()
    {
        return _NativeInstance == null;
    }

    public override unsafe bool Equals(object obj)
    {
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return _NativeInstance == ((NativeHandleBase19)obj)._NativeInstance;
        }

        return false;
    }

    public override unsafe int GetHashCode()
    {
        // Hash is the pointer value cast to int, matching Equals, which compares pointers.
        return (int)_NativeInstance;
    }

    protected virtual void Dispose(bool disposing)
    {
        ReleaseNativeInstance();
    }

    public void Dispose()
    {
        Dispose(true);
        // The finalizer is no longer needed once the pointer is released.
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    public enum InitMode
    {
        Uninitialized = 0,
    }
}
