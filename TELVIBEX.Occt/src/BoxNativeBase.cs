/*
 * Manages the lifetime of a native 3D box pointer for the derived wrapper classes. A constructor
 * flag decides whether release deletes the box or only forgets it. Release happens once, through
 * either Dispose or the finalizer, and the pointer's null check makes repeat calls harmless. Two
 * wrappers are equal when they share the same native address.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;
public abstract class BoxNativeBase : IDisposable
{
    private protected unsafe global::Bnd_Box* _NativeInstance;
    protected bool _DeleteOnFinalize;

    internal unsafe BoxNativeBase(global::Bnd_Box* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    /// <summary>
    /// Produces a wrapper with no native box, marked as owned. Release skips it because the pointer
    /// is null.
    /// </summary>
    public unsafe BoxNativeBase(InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }

    ~BoxNativeBase()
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
            return _NativeInstance == ((BoxNativeBase)obj)._NativeInstance;
        }
        return false;
    }

    public override unsafe int GetHashCode()
    {
        // On 64-bit processes the high half of the address is dropped, so collisions are possible.
        return (int)(nint)_NativeInstance;
    }

    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        // The disposing argument is ignored, so explicit disposal and finalization behave the
        // same.
        ReleaseNative();
    }

    public void Dispose()
    {
        Dispose(true);
        // Stops the finalizer once the box has been released explicitly.
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    public enum InitMode
    {
        Uninitialized = 0,
    }
}
