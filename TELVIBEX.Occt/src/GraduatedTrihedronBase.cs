/*
 * Wraps a pointer to a native Graphic3d_GraduatedTrihedron whose release depends on
 * _DeleteOnFinalize. When the flag is set, Dispose or the finalizer frees the object through
 * DeleteInstance, which hands it to mei. When it is clear, the pointer is only forgotten. In both
 * cases the pointer is nulled, so release happens at most once and IsDisposed then reports true.
 */
namespace TELVIBEX.Occt;
using System;
using static Module1;
    
public abstract class GraduatedTrihedronBase : IDisposable
{
    public enum InitMode
    {
        Uninitialized = 0,
    }

    protected unsafe global::Graphic3d_GraduatedTrihedron* _NativeInstance;
    protected bool _DeleteOnFinalize;

    /// <summary>
    /// Virtual so a subclass can replace how the native object is freed; it nulls the pointer
    /// itself, so a repeated call does nothing.
    /// </summary>
    protected virtual unsafe void DeleteInstance()
    {
        var __this = _NativeInstance;
        if (__this != null)
        {
            mei(__this, 1u);
            _NativeInstance = null;
        }
    }

    public unsafe GraduatedTrihedronBase(global::Graphic3d_GraduatedTrihedron* instance,
        bool deleteOnFinalize)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    public unsafe GraduatedTrihedronBase(InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }

    ~GraduatedTrihedronBase()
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

    public override unsafe bool Equals(object obj)
    {
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return _NativeInstance == ((GraduatedTrihedronBase)obj)._NativeInstance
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

    /// <summary>
    /// SuppressFinalize after releasing keeps the finalizer from running the release path a second
    /// time.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        System.GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }
}
