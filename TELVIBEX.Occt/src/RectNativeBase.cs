/*
 * Owns or borrows a pointer to a native Bnd_B2d rectangle for derived wrappers. Unlike the box
 * bases, the constructor taking a pointer is public and the field is protected. Release deletes
 * only owned instances, nulls the pointer in every case so IsDisposed turns true, and does nothing
 * on a second call.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;
public abstract class RectNativeBase : IDisposable
{
    protected unsafe global::Bnd_B2d* _NativeInstance;
    protected bool _DeleteOnFinalize;

    public unsafe RectNativeBase(global::Bnd_B2d* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    /// <summary>
    /// Leaves the pointer null but marks it owned, so nothing is deleted until a real pointer is
    /// stored.
    /// </summary>
    public unsafe RectNativeBase(InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }

    ~RectNativeBase()
    {
        Dispose(false);
    }

    protected virtual unsafe void DeleteInstance()
    {
        var __instance = _NativeInstance;
        if (__instance != null)
        {
            Module1.aiop(__instance);
            _NativeInstance = null;
        }
    }

    private unsafe void ReleaseNative()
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

    public unsafe bool IsDisposed()
    {
        return _NativeInstance == null;
    }

    public override unsafe bool Equals(object obj)
    {
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            // Requires obj to be this runtime type or a subtype, then compares the raw addresses.
            return _NativeInstance == ((RectNativeBase)obj)._NativeInstance;
        }
        return false;
    }

    public override unsafe int GetHashCode()
    {
        return (int)(nint)_NativeInstance;
    }

    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        ReleaseNative();
    }

    public void Dispose()
    {
        Dispose(true);
        // With the finalizer suppressed, an explicitly disposed rectangle is never released twice.
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    public enum InitMode
    {
        Uninitialized = 0,
    }
}
