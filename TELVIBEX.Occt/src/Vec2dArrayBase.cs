/*
 * Wraps a NativeHandleOfVec2d pointer with an ownership flag. Disposal in either form calls
 * FreeNativeInstance, which deletes only an owned instance and then nulls the pointer, so
 * IsDisposed turns true and further disposal does nothing. The InitMode constructor starts with no
 * pointer and ownership on.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public unsafe abstract partial class Vec2dArrayBase : IDisposable {
    protected NativeHandleOfVec2d* _NativeInstance;
    protected bool _DeleteOnFinalize;
    ~Vec2dArrayBase()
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
                // Must run before the pointer is nulled on the next step, while it still refers to
                // the native object.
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
            // Wrappers created separately over one native address compare equal.
            return ((byte)(_NativeInstance == ((Vec2dArrayBase)obj)._NativeInstance ? 1 : 0)) != 0;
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
    public Vec2dArrayBase(Vec2dArrayBase.InitMode init)
    {
        _NativeInstance = null;
        // With these values a wrapper that never receives a pointer reports disposed and frees
        // nothing.
        _DeleteOnFinalize = true;
    }
    public Vec2dArrayBase(NativeHandleOfVec2d* instance, [In][MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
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
