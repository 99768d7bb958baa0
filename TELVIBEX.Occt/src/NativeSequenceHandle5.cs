/*
 * Holds the native map pointer for BRepFill_DataMapOfShapeSequenceOfPnt and releases it exactly
 * once, through either Dispose or the finalizer. Deletion happens only for an owning wrapper, that
 * is, one whose _DeleteOnFinalize is true. Equality and hashing both use the raw pointer value.
 */
using System;

namespace TELVIBEX.Occt;

public abstract unsafe partial class NativeSequenceHandle5 : IDisposable
{
    protected NativeShapeSequenceMap* _NativeInstance;
    protected bool _DeleteOnFinalize = true;

    public NativeSequenceHandle5(NativeShapeSequenceMap* instance, bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    public NativeSequenceHandle5(InitMode init)
    {
    }

    ~NativeSequenceHandle5()
    {
        Dispose(false);
    }

    private void ReleaseNativeInstance()
    {
        if (_NativeInstance == null)
            return;
        if (_DeleteOnFinalize)
            DeleteInstance();
        _NativeInstance = null;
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
            return _NativeInstance == ((NativeSequenceHandle5)obj)._NativeInstance;
        }
        return false;
    }

    public override int GetHashCode()
    {
        // The native pointer truncated to int, so it reads 0 once the wrapper is disposed.
        return (int)(nint)_NativeInstance;
    }

    /// <summary>
    /// Both Dispose() and the finalizer come here, and the flag makes no difference to what is
    /// released.
    /// </summary>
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
