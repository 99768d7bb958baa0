/*
 * Wraps a pointer to a native NativeArray2OfReal object and releases it through Dispose or the
 * finalizer. Both paths call DisposeInternal, which runs DeleteInstance only when the wrapper owns
 * the memory and then clears the pointer, so repeat calls do nothing. Equality and hashing use the
 * address, not the contents.
 */
namespace TELVIBEX.Occt;

using System;

public abstract unsafe partial class NativeObjectBase : System.IDisposable
{
    public enum InitMode
    {
        Uninitialized = 0,
    }

    /// <summary>
    /// Pass false for memory owned elsewhere; disposal then only clears the pointer.
    /// </summary>
    public NativeObjectBase(NativeArray2OfReal* instance, bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    ~NativeObjectBase()
    {
        DisposeInternal();
    }

    void DisposeInternal()
    {
        if (!(this is null || _NativeInstance == null))
        {
            if (_DeleteOnFinalize)
            {
                DeleteInstance();
            }

            _NativeInstance = null;
        }
    }

    /// <summary>
    /// Indicates whether the instance has been disposed.
    /// </summary>
    public bool IsDisposed()
    {
        return this is null || _NativeInstance == null;
    }

    public override bool Equals(object? obj)
    {
        if (this.GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return _NativeInstance == ((NativeObjectBase)obj!)._NativeInstance;
        }

        return false;
    }

    public override int GetHashCode()
    {
        // Truncates the address to 32 bits; equal pointers still hash alike, and a released
        // wrapper hashes to 0.
        return (int)_NativeInstance;
    }

    protected NativeArray2OfReal* _NativeInstance;

    protected bool _DeleteOnFinalize;

    protected virtual void Dispose(bool disposing)
    {
        DisposeInternal();
    }

    /// <summary>
    /// Disposes the instance.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Leaves the pointer null, so IsDisposed is true until one is stored.
    /// </summary>
    public NativeObjectBase(InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }
}
