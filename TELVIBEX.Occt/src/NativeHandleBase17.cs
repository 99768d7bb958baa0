/*
 * Holds a raw pointer to a NativeHandleStruct and a flag telling whether this wrapper owns it.
 * Dispose and the finalizer both end in FreeNativeInstance, which deletes the native object only
 * when it is owned and then clears the pointer, so later calls find null and do nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public unsafe abstract partial class NativeHandleBase17 : IDisposable {
    protected NativeHandleStruct* _NativeInstance;
    protected bool _DeleteOnFinalize;
    ~NativeHandleBase17()
    {
        Dispose(false);
    }
    private void FreeNativeInstance()
    {
        int val;
        // val is 0 only while a pointer is held; 1 means it was freed or never set, and the block
        // below is skipped.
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
            return ((byte)(_NativeInstance == ((NativeHandleBase17)obj)._NativeInstance ? 1 : 0)) != 0;
        }
        else
        {
            return false;
        }
    }
    public override Int32 GetHashCode()
    {
        // On a 64-bit process the address is cut to its low 32 bits, so 0x1_0000_0010 hashes as
        // 0x10; equal pointers still hash equally, as Equals needs.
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
    public NativeHandleBase17(NativeHandleStruct* instance, [In][MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }
    protected enum InitMode : Int32
    {
        Uninitialized = 0
    }
}
