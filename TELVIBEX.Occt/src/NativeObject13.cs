/*
 * Wraps a pointer to a native ASCII-string array with optional ownership. Dispose and the
 * finalizer both route into Dispose(bool), which deletes the native object through DeleteInstance
 * only when the owner flag is set and then nulls the field. A second Dispose finds the field null
 * and does nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public abstract unsafe partial class NativeObject13 : IDisposable
{
    protected NativeAsciiStringArray* _NativeInstance;
    protected bool _DeleteOnFinalize = true;

    public NativeObject13(NativeAsciiStringArray* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    /// <summary>
    /// Leaves the pointer null, so IsDisposed reports true and release does nothing until a pointer
    /// is assigned.
    /// </summary>
    public NativeObject13(InitMode init)
    {
    }

    ~NativeObject13()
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
        // Matches only objects of this wrapper's runtime type or a subtype, and then only by
        // pointer identity.
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return _NativeInstance == ((NativeObject13)obj!)._NativeInstance;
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
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    public enum InitMode
    {
        Uninitialized = 0,
    }
}
