/*
 * Wraps a Pnt2dArrayNative pointer, either owned or borrowed. The InitMode constructor builds an
 * empty owning wrapper whose pointer is set afterwards; the pointer constructor takes both pointer
 * and flag. Disposal through Dispose or the finalizer deletes only owned instances and nulls the
 * pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public unsafe abstract partial class Pnt2dArrayBase : IDisposable {
    protected Pnt2dArrayNative* _NativeInstance;
    protected bool _DeleteOnFinalize;
    ~Pnt2dArrayBase()
    {
        Dispose(false);
    }
    private void FreeNativeInstance()
    {
        int val;
        // A null pointer means nothing to free, which covers a second Dispose and a wrapper made
        // with InitMode that never got a pointer.
        if (this != null && _NativeInstance != null)
        {
            val = 0;
        }
        else
        {
            val = 1;
        }
        if (((byte)val) == 0)
        {
            if (_DeleteOnFinalize)
            {
                DeleteInstance();
            }
            _NativeInstance = null;
        }
    }
    public bool IsDisposed()
    {
        int val;
        if (this != null && _NativeInstance != null)
        {
            val = 0;
        }
        else
        {
            val = 1;
        }
        return ((byte)val) != 0;
    }
    public override bool Equals(object obj)
    {
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return ((byte)(_NativeInstance == ((Pnt2dArrayBase)obj)._NativeInstance ? 1 : 0)) != 0;
        }
        else
        {
            return false;
        }
    }
    public override Int32 GetHashCode()
    {
        // Truncates to 32 bits on 64-bit: 0x2_0000_0040 and 0x40 share a hash, while Equals still
        // separates them.
        return ((Int32)((UInt32)(Int32)_NativeInstance));
    }
    protected virtual void Dispose([In][MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        FreeNativeInstance();
    }
    public void Dispose()
    {
        // Calls the virtual overload so an override in a derived class takes part in disposal.
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }
    public Pnt2dArrayBase(Pnt2dArrayBase.InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }
    public Pnt2dArrayBase(Pnt2dArrayNative* instance, [In][MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }
    public enum InitMode : Int32
    {
        Uninitialized = 0
    }
}
