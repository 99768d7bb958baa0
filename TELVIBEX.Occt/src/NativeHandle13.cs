/*
 * Owns or borrows one native pointer and ties its release to both Dispose and the finalizer, each
 * reaching ReleaseNativeInstance through Dispose(bool). Release happens at most once per pointer
 * because the field is cleared afterwards, and DeleteInstance runs only when the wrapper was built
 * as owner.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public abstract unsafe partial class NativeHandle13 : IDisposable
{
    protected NativeHandleData* _NativeInstance;
    /// <summary>
    /// False for borrowed pointers; release then only clears the field and leaves the native memory
    /// alone.
    /// </summary>
    protected bool _DeleteOnFinalize = true;

    public NativeHandle13(NativeHandleData* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    ~NativeHandle13()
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

    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsDisposed()
    {
        return _NativeInstance == null;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public override bool Equals(object? obj)
    {
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return _NativeInstance == ((NativeHandle13)obj!)._NativeInstance;
        }
        return false;
    }

    public override int GetHashCode()
    {
        // Truncates the address to int, so equal pointers give equal hashes, matching Equals.
        return (int)_NativeInstance;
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

    protected enum InitMode
    {
        Uninitialized = 0,
    }
}
