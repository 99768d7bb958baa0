/*
 * Holds a NativeObject5 pointer and an ownership flag for derived wrappers. It offers only the
 * constructor that takes a pointer, and its InitMode enum is protected. Disposal and finalization
 * both release through one path that deletes only owned objects and then nulls the pointer.
 */
using System;

namespace TELVIBEX.Occt;

public abstract unsafe partial class NativeObjectBase3 : IDisposable
{
    protected NativeObject5* _NativeInstance;
    protected bool _DeleteOnFinalize = true;

    public NativeObjectBase3(NativeObject5* instance, bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    ~NativeObjectBase3()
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
            return _NativeInstance == ((NativeObjectBase3)obj)._NativeInstance;
        }
        return false;
    }

    public override int GetHashCode()
    {
        return (int)(nint)_NativeInstance;
    }

    /// <summary>
    /// The disposing flag is ignored; the same release runs from Dispose and from the finalizer.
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

    protected enum InitMode
    {
        Uninitialized = 0,
    }
}
