/*
 * Base wrapper for a NativeMapReal pointer that tracks whether it owns the map and releases it at
 * most once. InstanceDestructor0 calls DeleteInstance for owners, then nulls the pointer for every
 * wrapper. Dispose() runs it and suppresses the finalizer; the finalizer runs it only when Dispose
 * was never called.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public abstract partial class NativeRealObject : IDisposable
{
    public enum InitMode
    {
        Uninitialized
    }

    protected unsafe NativeMapReal* _NativeInstance;

    protected bool _DeleteOnFinalize = true;

    public unsafe NativeRealObject(NativeMapReal* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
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
            // Equality is pointer identity, so two wrappers of one native map are equal even if
            // only one of them owns it.
            return _NativeInstance == ((NativeRealObject)obj)._NativeInstance;
        }

        return false;
    }

    public override unsafe int GetHashCode()
    {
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
        // Holds the wrapper reachable up to this point, so its finalizer cannot run while Dispose
        // is still in progress.
        GC.KeepAlive(this);
    }

    ~NativeRealObject()
    {
        Dispose(disposing: false);
    }

    public unsafe NativeRealObject(InitMode init)
    {
    }
}
