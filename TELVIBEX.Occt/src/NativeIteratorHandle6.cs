/*
 * Holds the native iterator pointer behind
 * BRepFill_DataMapOfShapeDataMapOfShapeListOfShape.Iterator and frees it through Dispose or the
 * finalizer. Freeing goes through DeleteInstance only when the wrapper owns the iterator; in every
 * case the pointer is then set to null.
 */
using System;

namespace TELVIBEX.Occt;

public abstract unsafe class NativeIteratorHandle6 : IDisposable
{
    protected NativeShapeListMap.Iterator* _NativeInstance;
    protected bool _DeleteOnFinalize = true;

    protected virtual void DeleteInstance()
    {
        var instance = _NativeInstance;
        if (instance != null)
        {
            // The native iterator is deleted as a 16-byte object, and the field is cleared so
            // ReleaseNativeInstance sees nothing left to free.
            OcctModule.Delete(instance, 16u);
            _NativeInstance = null;
        }
    }

    public NativeIteratorHandle6(NativeShapeListMap.Iterator* instance, bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    public NativeIteratorHandle6(InitMode init)
    {
    }

    ~NativeIteratorHandle6()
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
            return _NativeInstance == ((NativeIteratorHandle6)obj)._NativeInstance;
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

    /// <summary>
    /// After the release, SuppressFinalize stops the finalizer from repeating it, and KeepAlive
    /// keeps this reachable until the release has finished.
    /// </summary>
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
