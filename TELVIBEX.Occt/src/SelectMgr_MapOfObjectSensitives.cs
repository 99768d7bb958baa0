/*
 * Wraps a native map of object sensitives, and its 16-byte iterator, in disposable .NET objects
 * that either own or borrow the native memory. Both base classes keep a native pointer and a
 * delete flag, and route Dispose and the finalizer through one release method. That method clears
 * the pointer, so the release runs only once. The map wrapper forwards Exchange, Assign and ReSize
 * to Module1 routines and reads its entry count from a fixed offset. The nested Iterator reads a
 * native field to tell whether an item is current and asks native code to advance, so callers loop
 * while More() is true and call Next() after each item.
 */
using System;

namespace TELVIBEX.Occt;

public abstract unsafe partial class NativeMapBase3 : IDisposable
{
    /// <summary>
    /// Native map address; it is null after release, and IsDisposed then returns true.
    /// </summary>
    protected _SelectMgr_MapOfObjectSensitives* _NativeInstance;

    /// <summary>
    /// True for wrappers that must delete the native map when released; false for borrowed maps.
    /// </summary>
    protected bool _DeleteOnFinalize;

    public NativeMapBase3(_SelectMgr_MapOfObjectSensitives* instance, bool deleteOnFinalize)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    ~NativeMapBase3()
    {
        // Runs only when Dispose was skipped, because Dispose suppresses finalization.
        SensitivesSensitivesMapMap_Destructor();
    }

    private void SensitivesSensitivesMapMap_Destructor()
    {
        SensitivesSensitivesMapMap_Destructor_Deallocate();
    }

    private void SensitivesSensitivesMapMap_Destructor_Deallocate()
    {
        // Release happens once: later calls see the cleared pointer and return.
        if (this != null && _NativeInstance != null)
        {
            if (_DeleteOnFinalize)
            {
                DeleteInstance();
            }

            // Cleared for borrowed maps too, so the wrapper no longer refers to memory it did not
            // free.
            _NativeInstance = null;
        }
    }

    public bool IsDisposed()
    {
        bool result = this == null || _NativeInstance == null;
        return result;
    }

    public override bool Equals(object obj)
    {
        // Equal when obj is this runtime type or a subclass and wraps the same native address,
        // whatever ownership flag each side has.
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return (IntPtr)_NativeInstance == (IntPtr)((NativeMapBase3)obj)._NativeInstance;
        }

        return false;
    }

    public override int GetHashCode()
    {
        // The hash comes from the native address, matching what Equals compares.
        return (int)(IntPtr)_NativeInstance;
    }

    protected virtual void Dispose(bool disposing)
    {
        // Both branches release the same way, so explicit disposal and finalization free the map
        // identically.
        if (disposing)
        {
            SensitivesSensitivesMapMap_Destructor_Deallocate();
            return;
        }

        SensitivesSensitivesMapMap_Destructor_Deallocate();
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Leaves the wrapper without a native map, so IsDisposed reports true for it.
    /// </summary>
    public NativeMapBase3(NativeMapBase3.InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }

    public enum InitMode
    {
        Uninitialized = 0,
    }
}
public abstract unsafe class NativeMapIteratorBase3 : IDisposable
{
    protected _SelectMgr_MapOfObjectSensitives.Iterator* _NativeInstance;

    protected bool _DeleteOnFinalize;

    protected virtual void DeleteInstance()
    {
        _SelectMgr_MapOfObjectSensitives.Iterator* nativeInstance = _NativeInstance;
        if (nativeInstance != null)
        {
            // Frees the 16-byte native iterator and nulls the pointer, so a second call does
            // nothing.
            Module1.delete(nativeInstance, 16u);
            _NativeInstance = null;
        }
    }

    public NativeMapIteratorBase3(_SelectMgr_MapOfObjectSensitives.Iterator* instance, bool deleteOnFinalize)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    ~NativeMapIteratorBase3()
    {
        SensitivesSensitivesMapMapElement_Destructor();
    }

    private void SensitivesSensitivesMapMapElement_Destructor()
    {
        SensitivesSensitivesMapMapElement_Destructor_Deallocate();
    }

    private void SensitivesSensitivesMapMapElement_Destructor_Deallocate()
    {
        // Same run-once release as the map wrapper: the pointer is cleared whether or not the
        // iterator was deleted.
        if (this != null && _NativeInstance != null)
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
        bool result = this == null || _NativeInstance == null;
        return result;
    }

    public override bool Equals(object obj)
    {
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return (IntPtr)_NativeInstance == (IntPtr)((NativeMapIteratorBase3)obj)._NativeInstance;
        }

        return false;
    }

    public override int GetHashCode()
    {
        return (int)(IntPtr)_NativeInstance;
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            SensitivesSensitivesMapMapElement_Destructor_Deallocate();
            return;
        }

        SensitivesSensitivesMapMapElement_Destructor_Deallocate();
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    public NativeMapIteratorBase3(NativeMapIteratorBase3.InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }

    public enum InitMode
    {
        Uninitialized = 0,
    }
}
public sealed unsafe class SelectMgr_MapOfObjectSensitives : NativeMapBase3
{
    /// <summary>
    /// Borrowing wrapper: the native map is never deleted through it.
    /// </summary>
    public SelectMgr_MapOfObjectSensitives(void* nativeInstance) : base((_SelectMgr_MapOfObjectSensitives*)nativeInstance, false)
    {
    }

    /// <summary>
    /// Owning wrapper: disposal or finalization deletes the native map.
    /// </summary>
    public SelectMgr_MapOfObjectSensitives(_SelectMgr_MapOfObjectSensitives* nativeInstance) : base((_SelectMgr_MapOfObjectSensitives*)nativeInstance, deleteOnFinalize: true)
    {
    }

    public _SelectMgr_MapOfObjectSensitives* NativeInstance => (_SelectMgr_MapOfObjectSensitives*)_NativeInstance;

    public void Exchange(SelectMgr_MapOfObjectSensitives theOther)
    {
        // Uses the same base-map exchange routine as SelectMgr_IndexedDataMapOfOwnerCriterion,
        // since both pointers are passed as the common base map type; a null theOther throws
        // NullReferenceException.
        Module1._SelectMgr_IndexedDataMapOfOwnerCriterionExchange((NCollection_BaseMap*)_NativeInstance, (NCollection_BaseMap*)theOther._NativeInstance);
        // Keeps this wrapper alive through the native call so the finalizer cannot delete the map
        // partway through.
        GC.KeepAlive(this);
    }

    public SelectMgr_MapOfObjectSensitives Assign(SelectMgr_MapOfObjectSensitives theOther)
    {
        _SelectMgr_MapOfObjectSensitives* nativeInstance = null;
        // A 32-byte block for the new native map that the returned wrapper will own; if malloc
        // fails, no map is built and null is returned.
        _SelectMgr_MapOfObjectSensitives* nativeInstance2 = ((_SelectMgr_MapOfObjectSensitives*)Module1.malloc(32u));
        bool constructed = false;
        try
        {
            if (nativeInstance2 != null)
            {
                nativeInstance = Module1.SelectMgr_MapOfObjectSensitives_MapConstructor(nativeInstance2);
                constructed = true;
            }
            else
            {
                nativeInstance = null;
                constructed = true;
            }
        }
        finally
        {
            if (!constructed)
            {
                Module1.___CxxCallUnwindDelDtor(&Module1.free, nativeInstance2);
            }
        }

        _SelectMgr_MapOfObjectSensitives* ptr = theOther._NativeInstance;
        // Order matters: theOther is assigned into this map first, and the pointer that call
        // returns becomes the source for the new map's assignment.
        _SelectMgr_MapOfObjectSensitives* nativeInstance3 = Module1.SelectMgr_MapOfObjectSensitives_MapAssign((_SelectMgr_MapOfObjectSensitives*)_NativeInstance, ptr);
        Module1.SelectMgr_MapOfObjectSensitives_MapAssign(nativeInstance, nativeInstance3);
        GC.KeepAlive(this);
        if (nativeInstance != null)
        {
            // Owning wrapper, so the caller must dispose the result.
            return new SelectMgr_MapOfObjectSensitives(nativeInstance);
        }

        return null;
    }

    public void ReSize(int N)
    {
        Module1.SelectMgr_MapOfObjectSensitives_MapReSize((_SelectMgr_MapOfObjectSensitives*)_NativeInstance, N);
        GC.KeepAlive(this);
    }

    public int Size()
    {
        // The entry count is read from the native map at byte offset 20, with no native call.
        int result = *(int*)((byte*)_NativeInstance + 20);
        GC.KeepAlive(this);
        return result;
    }

    public sealed class Iterator : NativeMapIteratorBase3
    {
        public Iterator(void* nativeInstance) : base((_SelectMgr_MapOfObjectSensitives.Iterator*)nativeInstance, false)
        {
        }

        public Iterator(_SelectMgr_MapOfObjectSensitives.Iterator* nativeInstance) : base((_SelectMgr_MapOfObjectSensitives.Iterator*)nativeInstance, deleteOnFinalize: true)
        {
        }

        public _SelectMgr_MapOfObjectSensitives.Iterator* NativeInstance => (_SelectMgr_MapOfObjectSensitives.Iterator*)_NativeInstance;

        public bool More()
        {
            // An int at byte offset 12 of the native iterator: any nonzero value means an item is
            // current, and zero means the end was reached.
            byte result = ((*(int*)((byte*)_NativeInstance + 12) != 0) ? ((byte)1) : ((byte)0));
            GC.KeepAlive(this);
            return result != 0;
        }

        public void Next()
        {
            // Advances the iterator through the shared base-map iterator routine, after which
            // More() reports whether an item is current.
            Module1._SelectMgr_MapOfObjectSensitives_MapIteratorNext((NCollection_BaseMap.Iterator*)_NativeInstance);
            GC.KeepAlive(this);
        }
    }
}
