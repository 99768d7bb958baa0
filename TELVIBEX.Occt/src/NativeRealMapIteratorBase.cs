/*
 * Wraps a native TopTools_IndexedDataMapOfShapeReal.Iterator pointer and frees it through Module1
 * when the wrapper owns it. Dispose and the finalizer both reach ReleaseNativeInstance. After that
 * call the pointer is null, IsDisposed reports true, and a second call does nothing. Equals
 * compares native addresses for objects of this wrapper's runtime type or its subtypes, and
 * GetHashCode truncates that address to an int.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public unsafe abstract class NativeRealMapIteratorBase : IDisposable
{
    protected TopTools_IndexedDataMapOfShapeReal.Iterator.__Internal* _NativeInstance;

    protected bool _DeleteOnFinalize;

    protected virtual void DeleteInstance()
    {
        TopTools_IndexedDataMapOfShapeReal.Iterator.__Internal* __ptr = _NativeInstance;
        if (__ptr != null)
        {
            // Clears the field right after deleting, so ReleaseNativeInstance and IsDisposed see
            // the iterator as gone.
            Module1.delete((void*)__ptr, 8U);
            _NativeInstance = null;
        }
    }

    public NativeRealMapIteratorBase(TopTools_IndexedDataMapOfShapeReal.Iterator.__Internal* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
        // With deleteOnFinalize false the native iterator is never freed by this wrapper, only
        // forgotten.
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
            return (long)((NativeRealMapIteratorBase)obj)._NativeInstance == (long)_NativeInstance;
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

    ~NativeRealMapIteratorBase()
    {
        Dispose(false);
    }

    public NativeRealMapIteratorBase(NativeRealMapIteratorBase.InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }

    public enum InitMode : int
    {
        Uninitialized = 0
    }
}
