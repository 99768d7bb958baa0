/*
 * Wraps a NativePointStruct pointer and whether this wrapper must delete it. A null pointer is the
 * one marker for both never attached and already freed: IsDisposed reports it, and
 * FreeNativeInstance skips all work on it, so repeated Dispose calls change nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public unsafe abstract partial class NativePointBase : IDisposable {
    protected NativePointStruct* _NativeInstance;
    protected bool _DeleteOnFinalize;
    ~NativePointBase()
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
            // Deletion depends only on the flag passed at construction, so two wrappers over one
            // pointer must not both own it.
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
            // Compares addresses only; two distinct native objects with equal contents are still
            // unequal.
            return ((byte)(_NativeInstance == ((NativePointBase)obj)._NativeInstance ? 1 : 0)) != 0;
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
        GC.KeepAlive(this);
    }
    /// <summary>
    /// Starts detached: IsDisposed is true and disposal does nothing until a pointer is assigned.
    /// </summary>
    public NativePointBase(NativePointBase.InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }
    public NativePointBase(NativePointStruct* instance, [In][MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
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
