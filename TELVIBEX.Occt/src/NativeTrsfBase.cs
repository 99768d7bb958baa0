/*
 * Gives managed code a handle to a native object reached through a TrsfNLerpNative pointer and
 * manages its lifetime. NativeTrsfBase stores the pointer with an ownership flag. Dispose and the
 * finalizer run the same release, which deletes through Module1.delete only when owned and then
 * clears the pointer. gp_TrsfNLerp adds only its constructors and the raw pointer getter.
 */
using System;
using System.Runtime.InteropServices;


namespace TELVIBEX.Occt
{
public abstract class NativeTrsfBase : IDisposable
{
    public enum InitMode
    {
        Uninitialized,
    }
    protected unsafe TrsfNLerpNative* _NativeInstance;

    protected bool _DeleteOnFinalize;

    protected virtual unsafe void DeleteInstance()
    {
        var base0 = _NativeInstance;
        if (base0 != null)
        {
            // Nulling the pointer after the delete keeps later releases from deleting it again.
            Module1.delete(base0, 352);
            _NativeInstance = null;
        }
    }

    public unsafe NativeTrsfBase(TrsfNLerpNative* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
        _NativeInstance = instance;
        // The ownership default of true is replaced here by the caller's choice.
        _DeleteOnFinalize = deleteOnFinalize;
    }

    ~NativeTrsfBase()
    {
        Finalizer();
    }

    /// <summary>
    /// Deletes only an owned object and always forgets the pointer, so a borrowed one survives.
    /// </summary>
    private unsafe void Finalizer()
    {
        if (this == null || _NativeInstance == null)
        {
        }
        else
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
        return this == null || _NativeInstance == null;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public override unsafe bool Equals(object obj)
    {
        // Equality holds exactly when a wrapper of this runtime type or a derived one holds the
        // same pointer.
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return (byte)(_NativeInstance == ((NativeTrsfBase)obj)._NativeInstance ? 1 : 0) != 0;
        }

        return false;
    }

    public override unsafe int GetHashCode()
    {
        return (int)_NativeInstance;
    }

    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        Finalizer();
    }

    public void Dispose()
    {
        Dispose(true);
        // Finalization is suppressed because the pointer has already been released.
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Produces a detached wrapper; IsDisposed is true until a pointer is attached.
    /// </summary>
    public unsafe NativeTrsfBase(InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }
}

public sealed class gp_TrsfNLerp : NativeTrsfBase
{
    /// <summary>
    /// Borrowing constructor; this wrapper never deletes the native object.
    /// </summary>
    public unsafe gp_TrsfNLerp(TrsfNLerpNative* nativeInstance) : base(nativeInstance, false)
    {
    }

    public unsafe gp_TrsfNLerp(TrsfNLerpNative* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool ownNativeInstance) : base(nativeInstance, ownNativeInstance)
    {
    }

    public unsafe TrsfNLerpNative* NativeInstance
    {
        get
        {
            return _NativeInstance;
        }
    }
}
}
