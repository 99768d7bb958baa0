/*
 * Wraps a PntArrayNative pointer with an ownership flag. An object can start empty through the
 * InitMode constructor, and IsDisposed then reports true until a pointer is stored. Freeing runs
 * through FreeNativeInstance from both Dispose and the finalizer, deleting only owned instances
 * and nulling the pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public unsafe abstract partial class NativeObjectBase28 : IDisposable {
    protected PntArrayNative* _NativeInstance;
    protected bool _DeleteOnFinalize;
    ~NativeObjectBase28()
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
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return ((byte)(_NativeInstance == ((NativeObjectBase28)obj)._NativeInstance ? 1 : 0)) != 0;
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
        // Keeps the object reachable until the native delete inside Dispose(true) has returned.
        GC.KeepAlive(this);
    }
    /// <summary>
    /// Leaves the pointer null and marks the wrapper as owner, so a pointer stored later without
    /// changing the flag is deleted on disposal.
    /// </summary>
    public NativeObjectBase28(NativeObjectBase28.InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }
    public NativeObjectBase28(PntArrayNative* instance, [In][MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
        _NativeInstance = instance;
        // Passing false makes the wrapper a borrower: disposal clears the pointer but leaves the
        // native object alive.
        _DeleteOnFinalize = deleteOnFinalize;
    }
    public enum InitMode : Int32
    {
        Uninitialized = 0
    }
}
