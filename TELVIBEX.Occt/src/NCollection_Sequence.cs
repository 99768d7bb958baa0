/*
 * Gives a native ASCII-string sequence and its iterator the same disposable wrapper pattern: a raw
 * pointer plus an ownership flag, released once through Dispose or the finalizer. Equality and
 * hashing go by the native address. Deletion happens only for wrappers built with deleteOnFinalize
 * set to true; otherwise release just drops the pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public abstract unsafe partial class NativeSequenceBase2 : IDisposable
{
    /// <summary>
    /// Pointer to the native sequence; IsDisposed reports true when it is null.
    /// </summary>
    protected NativeAsciiSequence* _NativeInstance;
    protected bool _DeleteOnFinalize;

    /// <summary>
    /// Example: with deleteOnFinalize false, Dispose only clears the pointer and the native
    /// sequence stays alive for its owner.
    /// </summary>
    public NativeSequenceBase2(NativeAsciiSequence* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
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
        // Only owning wrappers delete; in either case the pointer is cleared next, so the object
        // counts as disposed.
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
        // obj must be this object's runtime type or derived from it; a null obj returns false.
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return _NativeInstance == ((NativeSequenceBase2)obj)._NativeInstance;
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
        // Stops the finalizer from running a second release after an explicit Dispose.
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }
    ~NativeSequenceBase2()
    {
        // Finalizer path: the same release as Dispose, reached only if Dispose was never called.
        Dispose(disposing: false);
    }
    public NativeSequenceBase2(InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }

    public enum InitMode
    {
        Uninitialized
    }
}

public abstract unsafe class NativeSequenceIteratorBase : IDisposable
{
    protected NativeAsciiSequence.Iterator* _NativeInstance;
    protected bool _DeleteOnFinalize;

    /// <summary>
    /// Virtual, so a derived iterator can replace how its native object is freed; the field is
    /// nulled after freeing.
    /// </summary>
    protected virtual void DeleteInstance()
    {
        NativeAsciiSequence.Iterator* local__NativeInstance = _NativeInstance;
        if (local__NativeInstance != null)
        {
            Module1.delete((void*)local__NativeInstance, 8u);
            _NativeInstance = null;
        }
    }
    /// <summary>
    /// Wrappers built with false leave the native iterator for its owner to free; the shown
    /// sequence iterator passes false in both constructors.
    /// </summary>
    public NativeSequenceIteratorBase(NativeAsciiSequence.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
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
            return _NativeInstance == ((NativeSequenceIteratorBase)obj)._NativeInstance;
        }
        return false;
    }
    public override int GetHashCode()
    {
        // The hash is the address truncated to int, so wrappers that Equals treats as equal share
        // it.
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
    ~NativeSequenceIteratorBase()
    {
        Dispose(disposing: false);
    }
    public NativeSequenceIteratorBase(InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }

    public enum InitMode
    {
        Uninitialized
    }
}
