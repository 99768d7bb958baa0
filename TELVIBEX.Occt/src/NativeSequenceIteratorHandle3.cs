/*
 * Holds the native iterator pointer behind BRepFill_DataMapOfShapeSequenceOfPnt.Iterator. Through
 * Dispose or the finalizer, it deletes that iterator only when the wrapper owns it. The pointer is
 * nulled on release, so IsDisposed turns true and a repeated Dispose is harmless.
 */
using System;

namespace TELVIBEX.Occt;

public abstract unsafe class NativeSequenceIteratorHandle3 : IDisposable
{
    protected NativeShapeSequenceMap.Iterator* _NativeInstance;
    protected bool _DeleteOnFinalize = true;

    protected virtual void DeleteInstance()
    {
        var instance = _NativeInstance;
        if (instance != null)
        {
            // OcctModule.Delete receives the iterator with a size of 16 bytes; clearing the field
            // afterwards prevents a second delete.
            OcctModule.Delete(instance, 16u);
            _NativeInstance = null;
        }
    }

    public NativeSequenceIteratorHandle3(NativeShapeSequenceMap.Iterator* instance, bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    public NativeSequenceIteratorHandle3(InitMode init)
    {
    }

    /// <summary>
    /// Finalization releases through the same path as Dispose, so an owned iterator that was never
    /// disposed is still deleted.
    /// </summary>
    ~NativeSequenceIteratorHandle3()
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
            return _NativeInstance == ((NativeSequenceIteratorHandle3)obj)._NativeInstance;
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
