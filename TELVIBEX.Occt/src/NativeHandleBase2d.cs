/*
 * Keeps a pointer to a native 2D vector array and frees it exactly once, whether through Dispose
 * or the finalizer; clearing the pointer after release is what makes IsDisposed true and repeat
 * calls harmless.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

/// <summary>
/// Disposable owner of a native 2D vector array instance.
/// </summary>
public abstract partial class NativeHandleBase2d : IDisposable
{
    protected unsafe NativeArray2OfVec2d* _NativeInstance;
    /// <summary>
    /// If false, DeleteInstance is never called; the pointer is just dropped on release.
    /// </summary>
    protected bool _DeleteOnFinalize = true;

    public unsafe NativeHandleBase2d(NativeArray2OfVec2d* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    /// <summary>
    /// No pointer is stored here, so the object starts out counting as disposed.
    /// </summary>
    public NativeHandleBase2d(InitMode init)
    {
    }

    ~NativeHandleBase2d()
    {
        Dispose(false);
    }

    private unsafe void ReleaseNativeInstance()
    {
        if (!IsDisposed())
        {
            if (_DeleteOnFinalize)
            {
                DeleteInstance();
            }

            _NativeInstance = null;
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDisposed()
    {
        return _NativeInstance == null;
    }

    public override unsafe bool Equals(object obj)
    {
        // Null or an object of an unrelated type gives false; otherwise equality means both wrap
        // the same native address.
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return _NativeInstance == ((NativeHandleBase2d)obj)._NativeInstance;
        }

        return false;
    }

    public override unsafe int GetHashCode()
    {
        return (int)_NativeInstance;
    }

    protected virtual void Dispose(bool disposing)
    {
        ReleaseNativeInstance();
    }

    public void Dispose()
    {
        Dispose(true);
        // Prevents a later finalizer pass from calling Dispose(false) again.
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    public enum InitMode
    {
        Uninitialized = 0,
    }
}
