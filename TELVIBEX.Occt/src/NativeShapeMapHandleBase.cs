/*
 * Keeps a pointer to a native AncestorsLinkage object for managed callers and controls when it is
 * destroyed. Explicit Dispose and the finalizer share one path, Dispose(bool) then
 * ReleaseNativeInstance. That path calls DeleteInstance for owned objects and nulls the pointer,
 * so later calls do nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public abstract unsafe partial class NativeShapeMapHandleBase : IDisposable
{
    protected AncestorsLinkage* _NativeInstance;
    protected bool _DeleteOnFinalize;

    public NativeShapeMapHandleBase(AncestorsLinkage* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    public NativeShapeMapHandleBase(InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }

    public enum InitMode
    {
        Uninitialized = 0,
    }

    private void ReleaseNativeInstance()
    {
        if (_NativeInstance != null)
        {
            if (_DeleteOnFinalize)
            {
                DeleteInstance();
            }

            // Cleared even for borrowed objects, so IsDisposed reports true afterwards.
            _NativeInstance = null;
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsDisposed()
    {
        return _NativeInstance == null;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public override bool Equals(object obj)
    {
        // Wrappers are equal when they hold the same native address, so two managed objects over
        // one native object compare equal.
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return _NativeInstance == ((NativeShapeMapHandleBase)obj)._NativeInstance;
        }

        return false;
    }

    public override int GetHashCode()
    {
        return (int)_NativeInstance;
    }

    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        ReleaseNativeInstance();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    ~NativeShapeMapHandleBase()
    {
        Dispose(false);
    }
}
