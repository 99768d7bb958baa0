/*
 * Base wrapper that owns or borrows a pointer to a native integer map and releases it once,
 * through Dispose or the finalizer. The release calls DeleteInstance only when the constructor's
 * deleteOnFinalize flag was true, then clears the pointer. After that, IsDisposed returns true and
 * further Dispose calls do nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public abstract partial class NativeIntegerObject : IDisposable
{
    public enum InitMode
    {
        Uninitialized
    }

    protected unsafe NativeIntegerMap* _NativeInstance;

    protected bool _DeleteOnFinalize = true;

    public unsafe NativeIntegerObject(NativeIntegerMap* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    private void InstanceDestructor()
    {
        InstanceDestructor0();
    }

    private unsafe void InstanceDestructor0()
    {
        if ((this != null && _NativeInstance != null) ? true : false)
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
        return (this == null || _NativeInstance == null) ? true : false;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public override unsafe bool Equals(object? obj)
    {
        Type type = GetType();
        if (type.IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return _NativeInstance == ((NativeIntegerObject)obj)._NativeInstance;
        }

        return false;
    }

    public override unsafe int GetHashCode()
    {
        // The pointer value itself is the hash, which matches Equals comparing pointers; a null
        // pointer hashes to 0.
        return (int)_NativeInstance;
    }

    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        if (disposing)
        {
            InstanceDestructor0();
            return;
        }

        InstanceDestructor0();
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Both Dispose branches run the same release, so an undisposed owning wrapper still frees its
    /// map when it is collected.
    /// </summary>
    ~NativeIntegerObject()
    {
        Dispose(disposing: false);
    }

    public unsafe NativeIntegerObject(InitMode init)
    {
    }
}
