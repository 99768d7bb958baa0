/*
 * Wraps a NativeTable pointer and tracks whether it is owned. In effect the release runs once,
 * because the pointer is nulled and every later release sees null. Equality is identity of the
 * native table, not of the wrapper.
 */
using System;

namespace TELVIBEX.Occt;

public abstract unsafe partial class NativeTableBase : IDisposable
{
    protected NativeTable* _NativeInstance;
    protected bool _DeleteOnFinalize = true;

    public NativeTableBase(NativeTable* instance, bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    /// <summary>
    /// The pointer stays null and ownership stays true, so releasing this instance does nothing.
    /// </summary>
    public NativeTableBase(InitMode init)
    {
    }

    /// <summary>
    /// Runs only when Dispose was never called, because Dispose suppresses finalization.
    /// </summary>
    ~NativeTableBase()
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

    public bool IsDisposed()
    {
        return _NativeInstance == null;
    }

    public override bool Equals(object obj)
    {
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return _NativeInstance == ((NativeTableBase)obj)._NativeInstance;
        }
        return false;
    }

    public override int GetHashCode()
    {
        return (int)(nint)_NativeInstance;
    }

    protected virtual void Dispose(bool disposing)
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
