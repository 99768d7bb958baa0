/*
 * Holds the native map pointer for map wrappers such as BRepFill_DataMapOfShapeHArray2OfShape.
 * Dispose and the finalizer both release it, deleting the native object only when
 * _DeleteOnFinalize is set. Release happens at most once, because the pointer is nulled and a null
 * pointer makes later calls return early.
 */
using System;

namespace TELVIBEX.Occt;

public abstract unsafe partial class NativeArrayHandle2 : IDisposable
{
    protected NativeShapeArrayMap* _NativeInstance;
    /// <summary>
    /// The InitMode constructor leaves this at true with a null pointer, so such a wrapper counts
    /// as disposed.
    /// </summary>
    protected bool _DeleteOnFinalize = true;

    public NativeArrayHandle2(NativeShapeArrayMap* instance, bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    public NativeArrayHandle2(InitMode init)
    {
    }

    ~NativeArrayHandle2()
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
            return _NativeInstance == ((NativeArrayHandle2)obj)._NativeInstance;
        }
        return false;
    }

    public override int GetHashCode()
    {
        // The pointer cast to int; it becomes 0 after disposal.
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
