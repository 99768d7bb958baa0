/*
 * Manages a native Graphic3d_Fresnel pointer the same way. Ownership is fixed when the wrapper is
 * built, explicit Dispose and finalization share ReleaseInstance, and equality means pointing at
 * the same native object.
 */
using System;

namespace TELVIBEX.Occt;

public abstract unsafe partial class FresnelBase : IDisposable
{
    protected global::Graphic3d_Fresnel* _NativeInstance;
    protected bool _DeleteOnFinalize;

    public FresnelBase(global::Graphic3d_Fresnel* instance, bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    public FresnelBase(InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }

    public enum InitMode
    {
        Uninitialized = 0
    }

    /// <summary>
    /// Hands the pointer and the constant 16u to NativeDelete, then clears the field so IsDisposed
    /// reports true.
    /// </summary>
    protected virtual void DeleteInstance()
    {
        global::Graphic3d_Fresnel* instance = _NativeInstance;
        if (instance != null)
        {
            NativeDelete(instance, 16u);
            _NativeInstance = null;
        }
    }

    private void ReleaseInstance()
    {
        if (_NativeInstance != null)
        {
            if (_DeleteOnFinalize)
                DeleteInstance();
            _NativeInstance = null;
        }
    }

    public bool IsDisposed()
    {
        return _NativeInstance == null;
    }

    /// <summary>
    /// Equality is by native address. obj must be this wrapper's runtime type or derived from it,
    /// so null or unrelated objects give false.
    /// </summary>
    public override bool Equals(object? obj)
    {
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return _NativeInstance == ((FresnelBase)obj)._NativeInstance;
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

    ~FresnelBase()
    {
        Dispose(false);
    }
}
