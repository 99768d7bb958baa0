/*
 * Wraps native pointers to an indexed data map of owners to sort criteria, and to an iterator over
 * it, in disposable .NET objects. Each wrapper holds the native pointer and a flag that says
 * whether releasing the wrapper deletes the native object. In the map class, the typed-pointer
 * constructor sets that flag and the void* constructor clears it, so the void* form only borrows.
 * Map methods pass the pointer to Module1 native routines or read fields at fixed byte offsets,
 * then call GC.KeepAlive so the wrapper stays reachable until the native work ends. Dispose and
 * the finalizer share one release path that does its work only once.
 */
using System;

namespace TELVIBEX.Occt;

public abstract unsafe partial class NativeIndexedMapBase : IDisposable
{
    /// <summary>
    /// Native map address; it is null after release or when the wrapper was built with InitMode.
    /// </summary>
    protected OwnerCriterionMapNative* _NativeInstance;

    /// <summary>
    /// When true, releasing the wrapper deletes the native map; when false the map is only
    /// forgotten, because someone else owns it.
    /// </summary>
    protected bool _DeleteOnFinalize;

    public NativeIndexedMapBase(OwnerCriterionMapNative* instance, bool deleteOnFinalize)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    ~NativeIndexedMapBase()
    {
        // Finalizer path; it runs only when Dispose was not called, since Dispose suppresses
        // finalization.
        OwnerCriterionMapMap_Destructor();
    }

    private void OwnerCriterionMapMap_Destructor()
    {
        OwnerCriterionMapMap_Destructor_Deallocate();
    }

    private void OwnerCriterionMapMap_Destructor_Deallocate()
    {
        // The null check makes release idempotent: the first call clears _NativeInstance, so later
        // calls from Dispose or the finalizer do nothing.
        if (this != null && _NativeInstance != null)
        {
            if (_DeleteOnFinalize)
            {
                DeleteInstance();
            }

            // Cleared even when nothing was deleted, so a borrowing wrapper stops referring to
            // memory it never owned.
            _NativeInstance = null;
        }
    }

    public bool IsDisposed()
    {
        // Checks only the pointer, so a wrapper built with InitMode.Uninitialized reports itself
        // disposed from the start.
        bool result = this == null || _NativeInstance == null;
        return result;
    }

    public override bool Equals(object obj)
    {
        // Accepts obj of this runtime type or a subclass; equality means the same native map, so
        // an owning and a borrowing wrapper over one map compare equal.
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return (IntPtr)_NativeInstance == (IntPtr)((NativeIndexedMapBase)obj)._NativeInstance;
        }

        return false;
    }

    public override int GetHashCode()
    {
        // Derived from the same native address that Equals compares, so equal wrappers hash alike.
        return (int)(IntPtr)_NativeInstance;
    }

    protected virtual void Dispose(bool disposing)
    {
        // Both branches run the same release, so the disposing flag changes nothing here; a
        // subclass override that skips base leaves the native map unreleased.
        if (disposing)
        {
            OwnerCriterionMapMap_Destructor_Deallocate();
            return;
        }

        OwnerCriterionMapMap_Destructor_Deallocate();
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        // Called after release so the finalizer does not run the release path a second time.
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Builds a wrapper with no native map; the owning flag starts out true.
    /// </summary>
    public NativeIndexedMapBase(NativeIndexedMapBase.InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }

    public enum InitMode
    {
        Uninitialized = 0,
    }
}
public sealed unsafe partial class SelectMgr_IndexedDataMapOfOwnerCriterion : NativeIndexedMapBase
{
    /// <summary>
    /// Borrowing wrapper: deleteOnFinalize is false, so disposing it never frees the native map.
    /// </summary>
    public SelectMgr_IndexedDataMapOfOwnerCriterion(void* nativeInstance) : base((OwnerCriterionMapNative*)nativeInstance, false)
    {
    }

    /// <summary>
    /// Owning wrapper: the native map is deleted when this wrapper is disposed or finalized.
    /// </summary>
    public SelectMgr_IndexedDataMapOfOwnerCriterion(OwnerCriterionMapNative* nativeInstance) : base((OwnerCriterionMapNative*)nativeInstance, deleteOnFinalize: true)
    {
    }

    public OwnerCriterionMapNative* NativeInstance => (OwnerCriterionMapNative*)_NativeInstance;

    public void Exchange(SelectMgr_IndexedDataMapOfOwnerCriterion theOther)
    {
        // Swaps the contents of the two native maps through the generic base-map exchange routine;
        // a null theOther throws NullReferenceException on the field access.
        Module1._SelectMgr_IndexedDataMapOfOwnerCriterionExchange((NCollection_BaseMap*)_NativeInstance, (NCollection_BaseMap*)theOther._NativeInstance);
        // Keeps this wrapper reachable until the native call returns, so the finalizer cannot free
        // the map in the middle of it.
        GC.KeepAlive(this);
    }

    public SelectMgr_IndexedDataMapOfOwnerCriterion Assign(SelectMgr_IndexedDataMapOfOwnerCriterion theOther)
    {
        OwnerCriterionMapNative* nativeInstance = null;
        // A fresh 32-byte block for a new native map, which the returned wrapper will own.
        OwnerCriterionMapNative* nativeInstance2 = ((OwnerCriterionMapNative*)Module1.malloc(32u));
        bool constructed = false;
        // The constructed is set on both branches, so the finally frees the raw 32-byte block only if the
        // constructor throws.
        try
        {
            // If malloc returned null, no map is built and the method ends by returning null.
            if (nativeInstance2 != null)
            {
                nativeInstance = Module1._SelectMgr_IndexedDataMapOfOwnerCriterionConstructor(nativeInstance2);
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

        OwnerCriterionMapNative* ptr = theOther._NativeInstance;
        // Order matters: theOther's map is assigned into this map first, and the pointer that call
        // returns becomes the source for the new map's Assign.
        OwnerCriterionMapNative* nativeInstance3 = Module1._SelectMgr_IndexedDataMapOfOwnerCriterionAssign((OwnerCriterionMapNative*)_NativeInstance, ptr);
        Module1._SelectMgr_IndexedDataMapOfOwnerCriterionAssign(nativeInstance, nativeInstance3);
        GC.KeepAlive(this);
        if (nativeInstance != null)
        {
            // Wrapped with the owning constructor, so the caller must dispose the returned map.
            return new SelectMgr_IndexedDataMapOfOwnerCriterion(nativeInstance);
        }

        return null;
    }

    public void ReSize(int N)
    {
        Module1._SelectMgr_IndexedDataMapOfOwnerCriterionReSize((OwnerCriterionMapNative*)_NativeInstance, N);
        GC.KeepAlive(this);
    }

    public void Swap(int theIndex1, int theIndex2)
    {
        Module1._SelMgrSelMgrIndexedDataMapOfIntegerSelectionSwap((OwnerCriterionMapNative*)_NativeInstance, theIndex1, theIndex2);
        GC.KeepAlive(this);
    }

    public void RemoveLast()
    {
        Module1._SelMgrSelMgrIndexedDataMapOfIntegerSelectionRemoveLast((OwnerCriterionMapNative*)_NativeInstance);
        GC.KeepAlive(this);
    }

    public void RemoveFromIndex(int theIndex)
    {
        Module1._SelMgrSelMgrIndexedDataMapOfIntegerSelectionRemoveFromIndex((OwnerCriterionMapNative*)_NativeInstance, theIndex);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Returns the criterion stored at theIndex, borrowed by the returned wrapper. Edits to it
    /// change the entry stored in the map.
    /// </summary>
    public SelectMgr_SortCriterion ChangeFromIndex(int theIndex)
    {
        global::SelectMgr_SortCriterion* nativeInstance3 = Module1._SelMgrSelMgrIndexedDataMapOfIntegerSelectionChangeFromIndex((OwnerCriterionMapNative*)_NativeInstance, theIndex);
        GC.KeepAlive(this);
        // A null native result gives null rather than a wrapper.
        if (nativeInstance3 != null)
        {
            return new SelectMgr_SortCriterion(nativeInstance3);
        }

        return null;
    }

    public int Size()
    {
        // The entry count is read straight from the native map at byte offset 20, with no native
        // call.
        int result = *(int*)((byte*)_NativeInstance + 20);
        GC.KeepAlive(this);
        return result;
    }
}
/// <summary>
/// Gives a native iterator of the owner-criterion map the same ownership flag and single release
/// path as the map wrapper.
/// </summary>
public abstract unsafe class NativeIndexedMapIteratorBase : IDisposable
{
    protected OwnerCriterionMapNative.Iterator* _NativeInstance;

    protected bool _DeleteOnFinalize;

    protected virtual void DeleteInstance()
    {
        OwnerCriterionMapNative.Iterator* nativeInstance = _NativeInstance;
        if (nativeInstance != null)
        {
            // Frees the 8-byte native iterator and clears the pointer, so a repeated call finds
            // null and does nothing.
            Module1.delete(nativeInstance, 8u);
            _NativeInstance = null;
        }
    }

    public NativeIndexedMapIteratorBase(OwnerCriterionMapNative.Iterator* instance, bool deleteOnFinalize)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    ~NativeIndexedMapIteratorBase()
    {
        OwnerCriterionMapElement_Destructor();
    }

    private void OwnerCriterionMapElement_Destructor()
    {
        OwnerCriterionMapElement_Destructor_Deallocate();
    }

    private void OwnerCriterionMapElement_Destructor_Deallocate()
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
            // Same pointer-identity equality as the map wrapper, here applied to the iterator.
            return (IntPtr)_NativeInstance == (IntPtr)((NativeIndexedMapIteratorBase)obj)._NativeInstance;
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
            OwnerCriterionMapElement_Destructor_Deallocate();
            return;
        }

        OwnerCriterionMapElement_Destructor_Deallocate();
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    protected enum InitMode
    {
        Uninitialized = 0,
    }
}
