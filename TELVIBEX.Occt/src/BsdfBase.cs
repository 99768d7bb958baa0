/*
 * Wraps a pointer to a native Graphic3d_BSDF and ties its lifetime to the managed object. The
 * constructors record the pointer and whether this wrapper frees it. Dispose and the finalizer
 * both go through ReleaseInstance, which frees owned instances and then nulls the pointer.
 */
using System;

namespace TELVIBEX.Occt;

public abstract unsafe partial class BsdfBase : IDisposable
{
    protected global::Graphic3d_BSDF* _NativeInstance;
    protected bool _DeleteOnFinalize;

    public BsdfBase(global::Graphic3d_BSDF* instance, bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    /// <summary>
    /// Starts with no native object, so IsDisposed reports true right away.
    /// </summary>
    public BsdfBase(InitMode init)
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
        global::Graphic3d_BSDF* instance = _NativeInstance;
        if (instance != null)
        {
            NativeDelete(instance, 116u);
            _NativeInstance = null;
        }
    }

    /// <summary>
    /// A non-owning wrapper only drops the pointer. A second Dispose or a later finalizer finds
    /// null and does nothing.
    /// </summary>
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
            return _NativeInstance == ((BsdfBase)obj)._NativeInstance;
        }
        return false;
    }

    /// <summary>
    /// Hashes the pointer value, so wrappers that Equals treats as equal get the same hash.
    /// </summary>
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

    ~BsdfBase()
    {
        Dispose(false);
    }
}
