/*
 * Wraps a pointer to a native boolean array, owned or borrowed as chosen at construction. Dispose
 * and the finalizer both funnel into Dispose(bool); DeleteInstance runs only for owned pointers,
 * and the field is cleared so repeated disposal is a no-op.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public abstract unsafe partial class NativeReference : IDisposable
{
    protected NativeBooleanArray* _NativeInstance;
    protected bool _DeleteOnFinalize = true;

    public NativeReference(NativeBooleanArray* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    /// <summary>
    /// Keeps _NativeInstance null while _DeleteOnFinalize keeps its true initializer; nothing is
    /// freed while the pointer stays null.
    /// </summary>
    public NativeReference(InitMode init)
    {
    }

    ~NativeReference()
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
            return _NativeInstance == ((NativeReference)obj!)._NativeInstance;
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
        Dispose(true);
        // Once the native side is released explicitly the finalizer has nothing left to do, so it
        // is suppressed.
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    public enum InitMode
    {
        Uninitialized = 0,
    }
}
