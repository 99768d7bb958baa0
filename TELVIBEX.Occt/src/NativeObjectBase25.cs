/*
 * Owns or borrows a pointer to a native TopTools_IndexedDataMapOfShapeAddress and releases it
 * once. ReleaseNativeInstance is reached from both Dispose and the finalizer. It deletes the
 * native map only when _DeleteOnFinalize is set, and in every case it sets the pointer to null.
 * IsDisposed reads that null pointer. Equals and GetHashCode compare and hash the native address,
 * not the map contents.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public unsafe abstract partial class NativeObjectBase25 : IDisposable
{
    protected TopTools_IndexedDataMapOfShapeAddress.__Internal* _NativeInstance;

    protected bool _DeleteOnFinalize;

    public NativeObjectBase25(TopTools_IndexedDataMapOfShapeAddress.__Internal* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    private void ReleaseNativeInstance()
    {
        if (this != null && _NativeInstance != null)
        {
            if (_DeleteOnFinalize)
            {
                DeleteInstance();
            }
            _NativeInstance = null;
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsDisposed()
    {
        return (this == null || _NativeInstance == null) ? true : false;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public override bool Equals(object obj)
    {
        if (base.GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return (long)((NativeObjectBase25)obj)._NativeInstance == (long)_NativeInstance;
        }
        return false;
    }

    public override int GetHashCode()
    {
        return (int)_NativeInstance;
    }

    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        ReleaseNativeInstance();
    }

    public void Dispose()
    {
        Dispose(true);
        // Suppressing finalization after an explicit Dispose stops the finalizer from running the
        // release path a second time.
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    ~NativeObjectBase25()
    {
        Dispose(false);
    }

    public NativeObjectBase25(NativeObjectBase25.InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }

    public enum InitMode : int
    {
        Uninitialized = 0
    }
}
