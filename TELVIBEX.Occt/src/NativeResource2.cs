/*
 * Owns a pointer to a native XY array; Dispose or the finalizer release it through one shared step
 * that calls DeleteInstance when allowed and then nulls the pointer, so release runs once.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

/// <summary>
/// Disposable owner of a native XY array instance.
/// </summary>
public abstract partial class NativeResource2 : IDisposable
{
    protected unsafe NativeArray2OfXY* _NativeInstance;
    /// <summary>
    /// False means the native memory is not deleted here, only detached on release.
    /// </summary>
    protected bool _DeleteOnFinalize = true;

    public unsafe NativeResource2(NativeArray2OfXY* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    /// <summary>
    /// Builds the wrapper with a null pointer, which IsDisposed treats as already disposed.
    /// </summary>
    public NativeResource2(InitMode init)
    {
    }

    ~NativeResource2()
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
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return _NativeInstance == ((NativeResource2)obj)._NativeInstance;
        }

        return false;
    }

    public override unsafe int GetHashCode()
    {
        // Uses the pointer address, so equal wrappers (same address) get equal hashes.
        return (int)_NativeInstance;
    }

    protected virtual void Dispose(bool disposing)
    {
        ReleaseNativeInstance();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        // Keeps this object reachable until the release above has finished.
        GC.KeepAlive(this);
    }

    public enum InitMode
    {
        Uninitialized = 0,
    }
}
