/*
 * Holds a pointer to a native TopTools_IndexedDataMapOfShapeListOfShape.Iterator and frees it
 * through DeleteInstance when this wrapper owns it. Dispose(true) and the finalizer both end in
 * ReleaseNativeInstance. That method nulls the pointer, so a second release does nothing and
 * IsDisposed turns true. Equals accepts an object of this wrapper's runtime type or a subtype and
 * compares native addresses. GC.KeepAlive keeps the wrapper reachable until the comparison has
 * read its pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public unsafe abstract class NativeListMapIteratorBase2 : IDisposable
{
    protected TopTools_IndexedDataMapOfShapeListOfShape.Iterator.__Internal* _NativeInstance;

    protected bool _DeleteOnFinalize;

    protected virtual void DeleteInstance()
    {
        TopTools_IndexedDataMapOfShapeListOfShape.Iterator.__Internal* __ptr = _NativeInstance;
        if (__ptr != null)
        {
            // Frees the iterator memory through Module1 and clears the field, so the later null
            // check in ReleaseNativeInstance finds nothing more to do.
            Module1.delete((void*)__ptr, 8U);
            _NativeInstance = null;
        }
    }

    public NativeListMapIteratorBase2(TopTools_IndexedDataMapOfShapeListOfShape.Iterator.__Internal* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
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
            return (long)((NativeListMapIteratorBase2)obj)._NativeInstance == (long)_NativeInstance;
        }
        return false;
    }

    public override int GetHashCode()
    {
        // The cast keeps only the low 32 bits of the address, so distinct iterators can share a
        // hash code, while equal pointers always hash alike.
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

    ~NativeListMapIteratorBase2()
    {
        Dispose(false);
    }

    public NativeListMapIteratorBase2(NativeListMapIteratorBase2.InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }

    public enum InitMode : int
    {
        Uninitialized = 0
    }
}
