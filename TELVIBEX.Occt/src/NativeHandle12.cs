/*
 * Holds the native map pointer behind BRepFill_DataMapOfShapeDataMapOfShapeListOfShape and frees
 * it on Dispose or finalization. The native object is deleted only if _DeleteOnFinalize is set.
 * The pointer is nulled on release, which makes IsDisposed true and any later release a no-op.
 */
using System;

namespace TELVIBEX.Occt;

public abstract unsafe partial class NativeHandle12 : IDisposable
{
    protected NativeShapeListMap* _NativeInstance;
    protected bool _DeleteOnFinalize = true;

    public NativeHandle12(NativeShapeListMap* instance, bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    public NativeHandle12(InitMode init)
    {
    }

    ~NativeHandle12()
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

    /// <summary>
    /// Two wrappers are equal when both are of this runtime type and share one native map pointer.
    /// </summary>
    public override bool Equals(object obj)
    {
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return _NativeInstance == ((NativeHandle12)obj)._NativeInstance;
        }
        return false;
    }

    public override int GetHashCode()
    {
        return (int)(nint)_NativeInstance;
    }

    /// <summary>
    /// The disposing flag is not consulted, so explicit and finalizer disposal release in the same
    /// way.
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
