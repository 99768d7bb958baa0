/*
 * Lifetime base for the plane-finder wrapper. It stores the native pointer with an ownership flag,
 * frees an owned object through Dispose or the finalizer, and compares wrappers by native address.
 */
namespace TELVIBEX.Occt;

public abstract unsafe partial class FindPlaneNativeBase : IDisposable
{
    protected BRepBuilderAPI_FindPlane.BRepBuilderAPI_FindPlane_* _NativeInstance;

    protected bool _DeleteOnFinalize;

    ~FindPlaneNativeBase()
    {
        Dispose(false);
    }

    /// <summary>
    /// Calls the native destructor first, then frees the memory, then nulls the pointer so a later
    /// disposal finds null and skips it.
    /// </summary>
    protected virtual void DeleteInstance()
    {
        {
            var __ptr = _NativeInstance;
            if (__ptr != null)
            {
                var __ptr_1 = __ptr;
                Module1.BRepBuilderAPI_FindPlane_BaseDestructor(__ptr_1);
                op_Delete(__ptr_1);
                _NativeInstance = null;
            }
        }
    }

    /// <summary>
    /// deleteOnFinalize decides whether disposal destroys the native object or only forgets it.
    /// </summary>
    public FindPlaneNativeBase(BRepBuilderAPI_FindPlane.BRepBuilderAPI_FindPlane_* instance, bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    private void _Dispose_1()
    {
        // Skipped when the pointer is already null, which makes disposal idempotent.
        if ((this is not null) && (_NativeInstance != null))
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
        return (this is null) || (_NativeInstance == null);
    }

    public override bool Equals(object? obj)
    {
        // Requires obj to be of this object's runtime type or derived from it and to wrap the same
        // address; a null obj fails the type test.
        return (this.GetType().IsInstanceOfType(obj)) &&
                ((nint)_NativeInstance == (nint)((FindPlaneNativeBase)obj)._NativeInstance);
    }

    public override int GetHashCode()
    {
        return (int)_NativeInstance;
    }

    /// <summary>
    /// Ignores disposing, so the finalizer and Dispose release the object the same way.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        _Dispose_1();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Starts with a null pointer but ownership set, so an object assigned later will be destroyed
    /// on disposal.
    /// </summary>
    public FindPlaneNativeBase(FindPlaneNativeBase.InitMode init)
    {
        _DeleteOnFinalize = true;
    }

    public enum InitMode : int
    {
        Uninitialized = 0
    }
}
