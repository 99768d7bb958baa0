/*
 * Owns or borrows a native Graphic3d_PBRMaterial pointer, as chosen at construction. Dispose and
 * the finalizer both release through ReleaseInstance, which deletes only owned instances and
 * always clears the field. Equality and hashing compare native addresses.
 */
using System;

namespace TELVIBEX.Occt;

public abstract unsafe partial class PBRMaterialBase : IDisposable
{
    protected global::Graphic3d_PBRMaterial* _NativeInstance;
    protected bool _DeleteOnFinalize;

    public PBRMaterialBase(global::Graphic3d_PBRMaterial* instance, bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    public PBRMaterialBase(InitMode init)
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
        global::Graphic3d_PBRMaterial* instance = _NativeInstance;
        if (instance != null)
        {
            // Frees with the constant 40u and clears the field, so a repeated call or IsDisposed
            // sees null.
            NativeDelete(instance, 40u);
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

    public override bool Equals(object? obj)
    {
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return _NativeInstance == ((PBRMaterialBase)obj)._NativeInstance;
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
        // Releasing before SuppressFinalize means the finalizer cannot later repeat the release.
        // KeepAlive keeps the object reachable until both calls finish.
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    ~PBRMaterialBase()
    {
        Dispose(false);
    }
}
