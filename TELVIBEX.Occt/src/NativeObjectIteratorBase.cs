/*
 * Wraps a pointer to a native TopTools_IndexedDataMapOfShapeAddress.Iterator, with a flag that
 * decides whether this wrapper frees it. Disposal and finalization share ReleaseNativeInstance.
 * That method calls the overridable DeleteInstance for owned pointers and then nulls the field,
 * which makes repeated disposal a no-op. Two wrappers are Equal when the other object is of this
 * runtime type or a subtype and both hold the same native address.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public unsafe abstract class NativeObjectIteratorBase : IDisposable
{
    protected TopTools_IndexedDataMapOfShapeAddress.Iterator.__Internal* _NativeInstance;

    protected bool _DeleteOnFinalize;

    protected virtual void DeleteInstance()
    {
        TopTools_IndexedDataMapOfShapeAddress.Iterator.__Internal* __ptr = _NativeInstance;
        if (__ptr != null)
        {
            // Deletes through Module1 and clears the field at once, so the deleted pointer is not
            // used again by this wrapper.
            Module1.delete((void*)__ptr, 8U);
            _NativeInstance = null;
        }
    }

    public NativeObjectIteratorBase(TopTools_IndexedDataMapOfShapeAddress.Iterator.__Internal* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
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
            return (long)((NativeObjectIteratorBase)obj)._NativeInstance == (long)_NativeInstance;
        }
        return false;
    }

    public override int GetHashCode()
    {
        // Only the low 32 bits of the address survive the cast to int.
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

    ~NativeObjectIteratorBase()
    {
        Dispose(false);
    }

    public NativeObjectIteratorBase(NativeObjectIteratorBase.InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }

    public enum InitMode : int
    {
        Uninitialized = 0
    }
}
