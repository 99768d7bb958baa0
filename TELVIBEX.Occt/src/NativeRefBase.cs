/*
 * Wraps a NativePnt2dArray pointer with an ownership flag set by the constructor. Equality and
 * hashing go by the native address, and disposal, explicit or by finalizer, runs
 * FreeNativeInstance, which deletes owned instances and nulls the pointer so the delete happens
 * once.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public unsafe abstract partial class NativeRefBase : IDisposable {
    protected NativePnt2dArray* _NativeInstance;
    protected bool _DeleteOnFinalize;
    ~NativeRefBase()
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
        // Casting 1 or 0 to byte and testing for non-zero gives true exactly when no pointer is
        // held.
        return ((byte)val) != 0;
    }
    public override bool Equals(object obj)
    {
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return ((byte)(_NativeInstance == ((NativeRefBase)obj)._NativeInstance ? 1 : 0)) != 0;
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
        GC.SuppressFinalize(this);
        // Keeps the wrapper reachable until after SuppressFinalize, so it cannot be finalized
        // while disposal is still in progress.
        GC.KeepAlive(this);
    }
    public NativeRefBase(NativePnt2dArray* instance, [In][MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
        // The two defaults are overwritten at once by the arguments; false leaves deletion to
        // whoever created the native object.
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }
    protected enum InitMode : Int32
    {
        Uninitialized = 0
    }
}
