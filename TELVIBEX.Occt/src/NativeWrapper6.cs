/*
 * Holds a pointer to native wrapper data and frees it at most once, through either Dispose or the
 * finalizer; both call Dispose(bool), which invokes DeleteInstance only if the pointer was taken
 * with ownership and then sets it to null.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public abstract unsafe partial class NativeWrapper6 : IDisposable
{
    protected NativeWrapperData* _NativeInstance;
    protected bool _DeleteOnFinalize = true;

    public NativeWrapper6(NativeWrapperData* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    ~NativeWrapper6()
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

    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsDisposed()
    {
        // True after release and also for a wrapper given a null pointer.
        return _NativeInstance == null;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public override bool Equals(object? obj)
    {
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            // Two wrappers are equal when they point at the same native object, even if created
            // separately.
            return _NativeInstance == ((NativeWrapper6)obj!)._NativeInstance;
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

    protected enum InitMode
    {
        Uninitialized = 0,
    }
}
