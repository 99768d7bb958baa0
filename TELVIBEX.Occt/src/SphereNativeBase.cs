/*
 * Shared base for sphere wrappers that tracks the native Bnd_Sphere pointer and whether this
 * object must delete it. ReleaseNative runs from Dispose or the finalizer: it deletes owned
 * spheres through DeleteInstance, then clears the pointer, so later calls do nothing. Equals and
 * GetHashCode are based on the address, not on sphere contents.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;
public abstract class SphereNativeBase : IDisposable
{
    protected unsafe global::Bnd_Sphere* _NativeInstance;
    protected bool _DeleteOnFinalize;

    /// <summary>
    /// A false deleteOnFinalize means the sphere belongs to someone else and is only forgotten on
    /// release.
    /// </summary>
    public unsafe SphereNativeBase(global::Bnd_Sphere* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    public unsafe SphereNativeBase(InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }

    ~SphereNativeBase()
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
            // Runs for borrowed spheres too, which is what makes IsDisposed true after any
            // release.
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
            // Two wrappers sharing one address are equal even if only one of them owns it.
            return _NativeInstance == ((SphereNativeBase)obj)._NativeInstance;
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
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    public enum InitMode
    {
        Uninitialized = 0,
    }
}
