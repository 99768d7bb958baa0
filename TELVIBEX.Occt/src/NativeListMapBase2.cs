/*
 * Wraps a pointer to a native TopTools_IndexedDataMapOfShapeListOfShape and ties its release to
 * the managed wrapper. The constructor stores the pointer and whether this wrapper owns it.
 * Dispose and the finalizer both go through ReleaseNativeInstance, which calls DeleteInstance only
 * for an owned pointer and then clears the field. A cleared pointer is what IsDisposed reports.
 * Equality and hashing use the pointer address, so two wrappers over the same native map compare
 * equal.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public unsafe abstract partial class NativeListMapBase2 : IDisposable
{
    protected TopTools_IndexedDataMapOfShapeListOfShape.__Internal* _NativeInstance;

    /// <summary>
    /// When false, releasing only forgets the pointer and leaves the native map alive for its other
    /// holders.
    /// </summary>
    protected bool _DeleteOnFinalize;

    public NativeListMapBase2(TopTools_IndexedDataMapOfShapeListOfShape.__Internal* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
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
            return (long)((NativeListMapBase2)obj)._NativeInstance == (long)_NativeInstance;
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

    ~NativeListMapBase2()
    {
        Dispose(false);
    }

    /// <summary>
    /// Leaves the pointer null, so IsDisposed is true until a subclass stores an instance.
    /// </summary>
    public NativeListMapBase2(NativeListMapBase2.InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }

    public enum InitMode : int
    {
        Uninitialized = 0
    }
}
