/*
 * Manages the lifetime of a native TopTools_IndexedDataMapOfShapeReal pointer. An owning wrapper
 * frees the map through DeleteInstance when it is disposed or finalized, while a borrowing one
 * only drops the pointer. Because release nulls the field, IsDisposed becomes true and later
 * releases are skipped. Identity for Equals and GetHashCode is the native address.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public unsafe abstract partial class NativeRealMapBase : IDisposable
{
    protected TopTools_IndexedDataMapOfShapeReal.__Internal* _NativeInstance;

    protected bool _DeleteOnFinalize;

    public NativeRealMapBase(TopTools_IndexedDataMapOfShapeReal.__Internal* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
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
            return (long)((NativeRealMapBase)obj)._NativeInstance == (long)_NativeInstance;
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
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Runs only if Dispose was never called, since Dispose suppresses finalization.
    /// </summary>
    ~NativeRealMapBase()
    {
        Dispose(false);
    }

    public NativeRealMapBase(NativeRealMapBase.InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }

    public enum InitMode : int
    {
        Uninitialized = 0
    }
}
