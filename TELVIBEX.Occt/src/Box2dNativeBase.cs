/*
 * Holds a raw pointer to a native 2D box and a flag saying whether this wrapper owns it. Dispose
 * and the finalizer both reach ReleaseNative, which deletes the object only when it is owned and
 * then nulls the pointer either way. Afterwards IsDisposed returns true and later releases do
 * nothing. Equality and hashing compare pointer identity.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;
public abstract class Box2dNativeBase : IDisposable
{
    private protected unsafe global::Bnd_Box2d* _NativeInstance;
    protected bool _DeleteOnFinalize;

    internal unsafe Box2dNativeBase(global::Bnd_Box2d* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    /// <summary>
    /// Starts with a null pointer marked as owned, so nothing is deleted unless a derived class
    /// later stores a pointer.
    /// </summary>
    public unsafe Box2dNativeBase(InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }

    ~Box2dNativeBase()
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
            // Also clears borrowed pointers, so a released wrapper never touches memory it does
            // not own.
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
            // Wrappers are equal when they point at the same native box, whether or not either one
            // owns it.
            return _NativeInstance == ((Box2dNativeBase)obj)._NativeInstance;
        }
        return false;
    }

    public override unsafe int GetHashCode()
    {
        // The pointer is truncated to 32 bits, so distinct boxes may share a hash, but equal
        // wrappers always hash alike.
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
