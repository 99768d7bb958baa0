/*
 * Holds the native Collect pointer and decides whether dropping the wrapper destroys it. Dispose
 * and the finalizer both reach _Dispose_1, which calls DeleteInstance only when _DeleteOnFinalize
 * is set and then nulls the pointer, so later calls do nothing. Equality and hashing follow the
 * native address.
 */
namespace TELVIBEX.Occt;

public abstract unsafe partial class CollectNativeBase : IDisposable
{
    protected BRepBuilderAPI_Collect.BRepBuilderAPI_Collect_* _NativeInstance;

    protected bool _DeleteOnFinalize;

    ~CollectNativeBase()
    {
        Dispose(false);
    }

    /// <summary>
    /// Runs the native destructor before freeing the memory with op_Delete; the reverse order would
    /// run the destructor on freed memory.
    /// </summary>
    protected virtual void DeleteInstance()
    {
        {
            var __ptr = _NativeInstance;
            if (__ptr != null)
            {
                var __ptr_1 = __ptr;
                Module1.BRepBuilderAPI_Collect_BaseDestructor(__ptr_1);
                op_Delete(__ptr_1);
                _NativeInstance = null;
            }
        }
    }

    public CollectNativeBase(BRepBuilderAPI_Collect.BRepBuilderAPI_Collect_* instance, bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    private void _Dispose_1()
    {
        // A null pointer means the object is already disposed or was never initialized, so repeat
        // calls do nothing.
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

    /// <summary>
    /// True only when obj is an instance of this object's runtime type or a subclass of it and
    /// holds the same native address; a null obj gives false.
    /// </summary>
    public override bool Equals(object? obj)
    {
        return (this.GetType().IsInstanceOfType(obj)) &&
                ((nint)_NativeInstance == (nint)((CollectNativeBase)obj)._NativeInstance);
    }

    public override int GetHashCode()
    {
        // Casts the address to int, which keeps only its low 32 bits on 64-bit platforms; equal
        // addresses still give equal hashes, as Equals requires.
        return (int)_NativeInstance;
    }

    /// <summary>
    /// The disposing flag is not consulted, so finalization and explicit disposal take the same
    /// path.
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
    /// Sets ownership but leaves the pointer null, so IsDisposed reports true until a pointer is
    /// assigned.
    /// </summary>
    public CollectNativeBase(CollectNativeBase.InitMode init)
    {
        _DeleteOnFinalize = true;
    }

    public enum InitMode : int
    {
        Uninitialized = 0
    }
}
