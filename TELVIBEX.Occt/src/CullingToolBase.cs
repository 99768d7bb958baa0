/*
 * Holds a pointer to a native Graphic3d_CullingTool for a managed wrapper. _DeleteOnFinalize
 * decides whether Dispose or the finalizer hands the pointer to DeleteInstance before clearing it.
 * Wrappers compare and hash by that pointer.
 */
namespace TELVIBEX.Occt;
using System;
using static Module1;
    
public abstract partial class CullingToolBase : IDisposable
{
    public enum InitMode
    {
        Uninitialized = 0,
    }

    protected unsafe global::Graphic3d_CullingTool* _NativeInstance;
    protected bool _DeleteOnFinalize;

    public unsafe CullingToolBase(global::Graphic3d_CullingTool* instance,
        bool deleteOnFinalize)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    /// <summary>
    /// Leaves the pointer null, so IsDisposed reports true until a derived class stores one.
    /// </summary>
    public unsafe CullingToolBase(InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }

    ~CullingToolBase()
    {
        ReleaseUnmanagedResources();
    }

    private unsafe void ReleaseUnmanagedResources()
    {
        if (this is not null && _NativeInstance != null)
        {
            if (_DeleteOnFinalize)
                DeleteInstance();
            _NativeInstance = null;
        }
    }

    public unsafe bool IsDisposed()
    {
        return this is null || _NativeInstance == null ? true : false;
    }

    /// <summary>
    /// IsInstanceOfType is false for null and for objects that are neither this runtime type nor a
    /// subtype, so those compare unequal; otherwise only the pointers are compared.
    /// </summary>
    public override unsafe bool Equals(object obj)
    {
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return _NativeInstance == ((CullingToolBase)obj)._NativeInstance
                ? true
                : false;
        }

        return false;
    }

    public override unsafe int GetHashCode()
    {
        return (int)_NativeInstance;
    }

    protected virtual void Dispose(bool disposing)
    {
        ReleaseUnmanagedResources();
    }

    public void Dispose()
    {
        Dispose(true);
        System.GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }
}
