/*
 * Owns or borrows a native Graphic3d_MaterialAspect pointer, depending on the constructor flag.
 * Dispose and the finalizer both release through ReleaseInstance, and only owning wrappers reach
 * DeleteInstance. Equality and hashing go by the native address, which derived classes may
 * override.
 */
using System;

namespace TELVIBEX.Occt;

public abstract unsafe partial class MaterialAspectBase : IDisposable
{
    protected global::Graphic3d_MaterialAspect* _NativeInstance;
    protected bool _DeleteOnFinalize;

    public MaterialAspectBase(global::Graphic3d_MaterialAspect* instance, bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    /// <summary>
    /// Starts with a null pointer, so IsDisposed is true until a pointer is set.
    /// </summary>
    public MaterialAspectBase(InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }

    public enum InitMode
    {
        Uninitialized = 0
    }

    protected virtual void DeleteInstance()
    {
        global::Graphic3d_MaterialAspect* instance = _NativeInstance;
        if (instance != null)
        {
            // The string embedded at offset 156 is destroyed before the block is freed, since that
            // memory no longer belongs to the object afterwards. Unlike the other base classes,
            // NativeDelete here gets no size constant.
            TCollection_AsciiString_Destruct((global::TCollection_AsciiString*)((IntPtr)instance + 156));
            NativeDelete(instance);
            _NativeInstance = null;
        }
    }

    private void ReleaseInstance()
    {
        if (_NativeInstance != null)
        {
            if (_DeleteOnFinalize)
                DeleteInstance();
            // Clearing the pointer even when it is not owned makes repeated Dispose calls and the
            // finalizer no-ops.
            _NativeInstance = null;
        }
    }

    public bool IsDisposed()
    {
        return _NativeInstance == null;
    }

    public override bool Equals(object? obj)
    {
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return _NativeInstance == ((MaterialAspectBase)obj)._NativeInstance;
        }
        return false;
    }

    public override int GetHashCode()
    {
        return (int)_NativeInstance;
    }

    protected virtual void Dispose(bool disposing)
    {
        ReleaseInstance();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    ~MaterialAspectBase()
    {
        Dispose(false);
    }
}
