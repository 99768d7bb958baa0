/*
 * Holds and frees the native iterator pointer behind
 * BRepFill_DataMapOfShapeHArray2OfShape.Iterator. Dispose and the finalizer both reach
 * ReleaseNativeInstance, which calls DeleteInstance only for an owning wrapper and then nulls the
 * pointer, so a second release does nothing.
 */
using System;

namespace TELVIBEX.Occt;

public abstract unsafe class NativeArrayIteratorHandle : IDisposable
{
    protected NativeShapeArrayMap.Iterator* _NativeInstance;
    protected bool _DeleteOnFinalize = true;

    protected virtual void DeleteInstance()
    {
        var instance = _NativeInstance;
        if (instance != null)
        {
            // Deletes the native iterator with a size of 16 bytes passed to OcctModule.Delete,
            // then clears the field so the freed pointer is not touched again.
            OcctModule.Delete(instance, 16u);
            _NativeInstance = null;
        }
    }

    public NativeArrayIteratorHandle(NativeShapeArrayMap.Iterator* instance, bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    public NativeArrayIteratorHandle(InitMode init)
    {
    }

    ~NativeArrayIteratorHandle()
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
        // Equal only when obj has this runtime type and wraps the same native pointer; a null obj
        // gives false.
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return _NativeInstance == ((NativeArrayIteratorHandle)obj)._NativeInstance;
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
