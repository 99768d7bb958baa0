/*
 * Base wrapper around a NativeMapReal iterator pointer, with ownership and release handled the
 * same way as the integer iterator wrapper. Dispose() passes true and the finalizer passes false,
 * and both reach InstanceDestructor0. That method deletes the iterator only if this wrapper owns
 * it and then nulls the pointer. Dispose() also suppresses finalization, so the release runs at
 * most once.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public abstract class NativeRealIteratorObject : IDisposable
{
    public enum InitMode
    {
        Uninitialized
    }

    protected unsafe NativeMapReal.Iterator* _NativeInstance;

    protected bool _DeleteOnFinalize = true;

    protected virtual unsafe void DeleteInstance()
    {
        NativeMapReal.Iterator* ptr = _NativeInstance;
        if (ptr != null)
        {
            Module1.delete((void*)ptr, 16u);
            _NativeInstance = null;
        }
    }

    public unsafe NativeRealIteratorObject(NativeMapReal.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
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
        // IsInstanceOfType accepts the same type or a subclass and rejects null, so comparing with
        // null or another wrapper kind returns false without reading the other pointer.
        if (type.IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return _NativeInstance == ((NativeRealIteratorObject)obj)._NativeInstance;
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
        GC.KeepAlive(this);
    }

    ~NativeRealIteratorObject()
    {
        Dispose(disposing: false);
    }

    /// <summary>
    /// Leaves the pointer at its default null, so IsDisposed is true until a subclass stores a
    /// pointer.
    /// </summary>
    public unsafe NativeRealIteratorObject(InitMode init)
    {
    }
}
