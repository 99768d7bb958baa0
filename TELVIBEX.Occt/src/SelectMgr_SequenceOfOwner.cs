/*
 * Wraps a native sequence of entity owner handles, and an iterator over it, in disposable .NET
 * objects. The base classes hold the native pointer and an ownership flag, and they release
 * through one run-once path. The sequence adds 1-based access in which Lower is always 1 and Upper
 * equals the element count read at byte offset 24. Value reaches each index through a native node
 * walk and wraps the handle it finds there. The enumerators used by foreach cover indexes 1
 * through the count taken when enumeration starts, and the nested Iterator exposes a native field
 * for More and for equality tests.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace TELVIBEX.Occt;

public abstract unsafe partial class NativeObjectBase6 : IDisposable
{
    /// <summary>
    /// Native sequence address; it is null after release, which IsDisposed reports.
    /// </summary>
    protected _SelectMgr_SequenceOfOwner* _NativeInstance;

    /// <summary>
    /// True when this wrapper must delete the native sequence on release; false when it only
    /// borrows it.
    /// </summary>
    protected bool _DeleteOnFinalize;

    public NativeObjectBase6(_SelectMgr_SequenceOfOwner* instance, bool deleteOnFinalize)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    ~NativeObjectBase6()
    {
        // Finalizer path, skipped when Dispose already ran and suppressed finalization.
        EntityOwnerElements_Destructor();
    }

    private void EntityOwnerElements_Destructor()
    {
        EntityOwnerElements_Destructor_Deallocate();
    }

    private void EntityOwnerElements_Destructor_Deallocate()
    {
        // The null check makes release run once; the pointer is cleared whether or not it was
        // deleted.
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
            // Equality means the same native sequence, for obj of this runtime type or a subclass.
            return (IntPtr)_NativeInstance == (IntPtr)((NativeObjectBase6)obj)._NativeInstance;
        }

        return false;
    }

    public override int GetHashCode()
    {
        // Hash from the same address that Equals compares, so equal wrappers hash alike.
        return (int)(IntPtr)_NativeInstance;
    }

    protected virtual void Dispose(bool disposing)
    {
        // Disposal and finalization share the same release, so the flag changes nothing here.
        if (disposing)
        {
            EntityOwnerElements_Destructor_Deallocate();
            return;
        }

        EntityOwnerElements_Destructor_Deallocate();
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    public NativeObjectBase6(NativeObjectBase6.InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }

    public enum InitMode
    {
        Uninitialized = 0,
    }
}
public abstract unsafe class NativeIteratorBase3 : IDisposable
{
    protected _SelectMgr_SequenceOfOwner.Iterator* _NativeInstance;

    protected bool _DeleteOnFinalize;

    protected virtual void DeleteInstance()
    {
        _SelectMgr_SequenceOfOwner.Iterator* nativeInstance = _NativeInstance;
        if (nativeInstance != null)
        {
            // Frees the 8-byte native iterator and nulls the pointer, so a repeated call does
            // nothing.
            Module1.delete(nativeInstance, 8u);
            _NativeInstance = null;
        }
    }

    public NativeIteratorBase3(_SelectMgr_SequenceOfOwner.Iterator* instance, bool deleteOnFinalize)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    ~NativeIteratorBase3()
    {
        NativeIteratorBase3_Destructor();
    }

    private void NativeIteratorBase3_Destructor()
    {
        NativeIteratorBase3_Destructor_Deallocate();
    }

    private void NativeIteratorBase3_Destructor_Deallocate()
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
            return (IntPtr)_NativeInstance == (IntPtr)((NativeIteratorBase3)obj)._NativeInstance;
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
            NativeIteratorBase3_Destructor_Deallocate();
            return;
        }

        NativeIteratorBase3_Destructor_Deallocate();
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    public NativeIteratorBase3(NativeIteratorBase3.InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }

    public enum InitMode
    {
        Uninitialized = 0,
    }
}
/// <summary>
/// Exposes the native sequence as an ISelectMgrEntityOwnerList; the void* constructor borrows the
/// sequence and the typed-pointer constructor owns it.
/// </summary>
public sealed unsafe class SelectMgr_SequenceOfOwner : NativeObjectBase6, ISelectMgrEntityOwnerList
{
    /// <summary>
    /// Item theIndex (1-based), found by walking the sequence nodes from the first one. No
    /// range check is made.
    /// Items are handles: the 4-byte object address is read and wrapped; a null handle gives null.
    /// </summary>
    public unsafe SelectMgr_EntityOwner Value(int theIndex)
    {
        byte* __item = Module1.NCollection_Sequence_Value(_NativeInstance, theIndex);
        var __object = (global::SelectMgr_EntityOwner*)*(uint*)__item;
        GC.KeepAlive(this);
        return SelectMgr_EntityOwner.CreateDowncasted(__object);
    }

    public SelectMgr_SequenceOfOwner(void* nativeInstance) : base((_SelectMgr_SequenceOfOwner*)nativeInstance, false)
    {
    }

    public SelectMgr_SequenceOfOwner(_SelectMgr_SequenceOfOwner* nativeInstance) : base((_SelectMgr_SequenceOfOwner*)nativeInstance, deleteOnFinalize: true)
    {
    }

    public _SelectMgr_SequenceOfOwner* NativeInstance => (_SelectMgr_SequenceOfOwner*)_NativeInstance;

    public int Size()
    {
        // Element count stored in the native sequence at byte offset 24; Length, Upper and IsEmpty
        // read the same field.
        int result = *(int*)((byte*)_NativeInstance + 24);
        GC.KeepAlive(this);
        return result;
    }

    public int Length()
    {
        int result = *(int*)((byte*)_NativeInstance + 24);
        GC.KeepAlive(this);
        return result;
    }

    public int Lower()
    {
        GC.KeepAlive(this);
        // Indexes are 1-based, so they run from Lower() to Upper(), for example 1..3 for three
        // items; with no items Upper() is 0.
        return 1;
    }

    public int Upper()
    {
        int result = *(int*)((byte*)_NativeInstance + 24);
        GC.KeepAlive(this);
        return result;
    }

    public bool IsEmpty()
    {
        bool result = *(int*)((byte*)_NativeInstance + 24) == 0;
        GC.KeepAlive(this);
        return result;
    }

    public void Reverse()
    {
        // Calls the base-sequence routine that SelectMgr_SequenceOfSelection.Reverse also uses.
        Module1._SelectMgr_SequenceOfSelectionReverse((NCollection_BaseSequence*)_NativeInstance);
        GC.KeepAlive(this);
    }

    public void Exchange(int I, int J)
    {
        // Calls the same base-sequence exchange routine as SelectMgr_SequenceOfSelection.Exchange.
        Module1._SelectMgr_SequenceOfSelectionExchange((NCollection_BaseSequence*)_NativeInstance, I, J);
        GC.KeepAlive(this);
    }

    public void Split(int theIndex, SelectMgr_SequenceOfOwner theSeq)
    {
        _SelectMgr_SequenceOfOwner* ptr = theSeq._NativeInstance;
        _SelectMgr_SequenceOfOwner* nativeInstance = (_SelectMgr_SequenceOfOwner*)_NativeInstance;
        // theSeq is cleared first, with this sequence's header at byte offset 4 passed along, so
        // the split writes into an emptied target.
        Module1.SelectMgr_SequenceOfOwner_Clear(ptr, (opencascade.NativeSequenceHeader*)((byte*)nativeInstance + 4));
        // The native split then divides this sequence at theIndex and puts the detached part into
        // theSeq.
        Module1._SelectMgr_SequenceOfSelectionSplit((NCollection_BaseSequence*)nativeInstance, theIndex, (NCollection_BaseSequence*)ptr);
        GC.KeepAlive(this);
    }

    public IEnumerator<SelectMgr_EntityOwner> GetEnumerator()
    {
        // The upper bound is captured now, so items appended later are not visited; for a 3-item
        // sequence the enumerator covers indexes 1, 2 and 3.
        int end = *(int*)((byte*)_NativeInstance + 24);
        GC.KeepAlive(this);
        GC.KeepAlive(this);
        return new EntityOwnerEnumerator(this, 1, end);
    }

    public IEnumerator GetEnumerator2()
    {
        // Non-generic twin of GetEnumerator with the same 1..count range;
        // IEnumerable.GetEnumerator below forwards here.
        int end = *(int*)((byte*)_NativeInstance + 24);
        GC.KeepAlive(this);
        GC.KeepAlive(this);
        return new EntityOwnerEnumerator(this, 1, end);
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator2();
    }

    public sealed class Iterator : NativeIteratorBase3
    {
        public Iterator(void* nativeInstance) : base((_SelectMgr_SequenceOfOwner.Iterator*)nativeInstance, false)
        {
        }

        public Iterator(_SelectMgr_SequenceOfOwner.Iterator* nativeInstance) : base((_SelectMgr_SequenceOfOwner.Iterator*)nativeInstance, deleteOnFinalize: true)
        {
        }

        public _SelectMgr_SequenceOfOwner.Iterator* NativeInstance => (_SelectMgr_SequenceOfOwner.Iterator*)_NativeInstance;

        public bool More()
        {
            // The first 4-byte field of the native iterator is nonzero while an item is available.
            byte result = ((uint)(*(int*)_NativeInstance) != 0) ? ((byte)1) : ((byte)0);
            GC.KeepAlive(this);
            return result != 0;
        }

        public bool IsEqual(SelectMgr_SequenceOfOwner.Iterator theOther)
        {
            // Two iterators are equal when their first native field matches; which wrapper object
            // holds each one plays no part.
            bool result = *(int*)_NativeInstance == *(int*)theOther._NativeInstance;
            GC.KeepAlive(this);
            return result;
        }

        public override bool Equals(object obj)
        {
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }

            if (object.ReferenceEquals(null, obj))
            {
                GC.KeepAlive(this);
                return false;
            }

            Type type = GetType();
            Type type2 = obj.GetType();
            // Accepts obj of exactly this type or a subclass; anything else is unequal.
            if (!type.Equals(type2) && !type2.IsSubclassOf(type))
            {
                GC.KeepAlive(this);
                return false;
            }

            SelectMgr_SequenceOfOwner.Iterator iterator = (SelectMgr_SequenceOfOwner.Iterator)obj;
            // Same field comparison as IsEqual, so Equals and IsEqual agree for iterators.
            bool result = *(int*)_NativeInstance == *(int*)iterator._NativeInstance;
            GC.KeepAlive(this);
            return result;
        }
    }
}
