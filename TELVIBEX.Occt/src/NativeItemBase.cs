/*
 * Wraps a NativeItemStruct pointer and an ownership flag fixed at construction. Disposal, explicit
 * or by finalizer, goes through FreeNativeInstance: an owned instance is deleted, a borrowed one
 * is only forgotten, and the pointer is nulled either way.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public unsafe abstract partial class NativeItemBase : IDisposable {
    protected NativeItemStruct* _NativeInstance;
    protected bool _DeleteOnFinalize;
    ~NativeItemBase()
    {
        Dispose(false);
    }
    private void FreeNativeInstance()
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
        // Null or an object of another type fails this test; otherwise two wrappers are equal when
        // they point at the same native address.
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return ((byte)(_NativeInstance == ((NativeItemBase)obj)._NativeInstance ? 1 : 0)) != 0;
        }
        else
        {
            return false;
        }
    }
    public override Int32 GetHashCode()
    {
        return ((Int32)((UInt32)(Int32)_NativeInstance));
    }
    protected virtual void Dispose([In][MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        FreeNativeInstance();
    }
    public void Dispose()
    {
        Dispose(true);
        // Without this the finalizer would later call Dispose(false) again; the pointer is already
        // null so it would free nothing, but it would still cost a finalization pass.
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }
    public NativeItemBase(NativeItemStruct* instance, [In][MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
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
