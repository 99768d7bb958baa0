/*
 * Wraps a NativeValueStruct pointer and a flag deciding whether this wrapper deletes it. The
 * finalizer and Dispose both call Dispose(bool), which only forwards to FreeNativeInstance; the
 * disposing argument is not used, so both paths free the same way.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public unsafe abstract partial class NativeValueBase4 : IDisposable {
    protected NativeValueStruct* _NativeInstance;
    protected bool _DeleteOnFinalize;
    ~NativeValueBase4()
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
                // Runs before the pointer is cleared, while it still addresses the native object.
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
            // An instance of a subclass of this object's runtime type passes the type check, so
            // equality can hold across related wrapper types.
            return ((byte)(_NativeInstance == ((NativeValueBase4)obj)._NativeInstance ? 1 : 0)) != 0;
        }
        else
        {
            return false;
        }
    }
    public override Int32 GetHashCode()
    {
        // Only the low 32 bits of the address survive the cast on 64-bit, so different pointers
        // may share a hash; Equals still tells them apart.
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
    public NativeValueBase4(NativeValueStruct* instance, [In][MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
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
