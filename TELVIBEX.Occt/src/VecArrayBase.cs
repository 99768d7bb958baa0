/*
 * Wraps a VecArrayNative pointer and whether this wrapper deletes it. Dispose() and the finalizer
 * share FreeNativeInstance, so an owned native instance is deleted once and the pointer nulled,
 * while borrowed instances are only forgotten. Equals and GetHashCode go by the native address.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public unsafe abstract partial class VecArrayBase : IDisposable {
    protected VecArrayNative* _NativeInstance;
    protected bool _DeleteOnFinalize;
    ~VecArrayBase()
    {
        Dispose(false);
    }
    private void FreeNativeInstance()
    {
        int val;
        // The null test on the pointer makes freeing repeatable: after the first pass it is null
        // and nothing more happens.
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
            return ((byte)(_NativeInstance == ((VecArrayBase)obj)._NativeInstance ? 1 : 0)) != 0;
        }
        else
        {
            return false;
        }
    }
    public override Int32 GetHashCode()
    {
        // Only the low 32 bits of the address remain on 64-bit, e.g. 0x3_0000_0008 becomes 8.
        return ((Int32)((UInt32)(Int32)_NativeInstance));
    }
    protected virtual void Dispose([In][MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        FreeNativeInstance();
    }
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }
    public VecArrayBase(VecArrayBase.InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }
    public VecArrayBase(VecArrayNative* instance, [In][MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
        // false here means the caller keeps ownership and disposal only clears the pointer.
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }
    public enum InitMode : Int32
    {
        Uninitialized = 0
    }
}
