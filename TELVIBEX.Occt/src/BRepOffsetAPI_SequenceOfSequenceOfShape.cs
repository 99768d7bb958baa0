/*
 * Managed wrappers over native sequence and iterator objects, each holding one raw pointer and an
 * ownership flag. The two base classes shared by the sequence-of-sequences type and its iterator
 * follow one pattern: Dispose and the finalizer both go through a release step, which deletes the
 * native object only when the wrapper owns it and then clears the pointer.
 * BRepOffsetAPI_SequenceOfSequenceOfShape reads its count directly from a native field and passes
 * every change to native routines. Its indices run from 1 to the count. NativeCollectionBase4 and
 * NativeCollectionIteratorBase2 repeat the same lifetime pattern for NativeSequence3 and its
 * iterator.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace TELVIBEX.Occt;

public abstract partial class NativeObjectBase15 : IDisposable
{
    /// <summary>
    /// Null means never set (Uninitialized mode) or already released. IsDisposed, Equals and
    /// GetHashCode all depend on it.
    /// </summary>
    protected unsafe NativeSequence6* _NativeInstance;

    /// <summary>
    /// When false the pointer is borrowed: releasing the wrapper only forgets it and leaves the
    /// native object alive.
    /// </summary>
    protected bool _DeleteOnFinalize;

    /// <summary>
    /// The caller chooses ownership. Passing true makes this wrapper responsible for deleting the
    /// native object.
    /// </summary>
    public unsafe NativeObjectBase15(NativeSequence6* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    /// <summary>
    /// Shared by Dispose and the finalizer. Because the pointer is cleared after the first call, a
    /// second call does nothing, so an owned object is never deleted twice.
    /// </summary>
    private unsafe void ReleaseUnmanagedResources()
    {
        if (this != null && _NativeInstance != null)
        {
            if (_DeleteOnFinalize)
            {
                // Only owned instances are deleted. Borrowed ones belong to whoever created them.
                DeleteInstance();
            }

            // Cleared even when not owned, so a released wrapper reports itself disposed and stops
            // reaching a pointer it no longer vouches for.
            _NativeInstance = null;
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDisposed()
    {
        // True both after release and for a wrapper built in Uninitialized mode that never
        // received a pointer.
        return this != null && _NativeInstance != null ? false : true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public override unsafe bool Equals(object obj)
    {
        // IsInstanceOfType is false for null and for unrelated types. Two wrappers of the same
        // type over one native sequence compare equal even though they are separate managed
        // objects.
        if (this.GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return _NativeInstance == ((NativeObjectBase15)obj)._NativeInstance;
        }

        return false;
    }

    public override unsafe int GetHashCode()
    {
        // Casts the pointer to int, so on 64-bit the high bits are dropped. Distinct pointers may
        // collide, but equal pointers always hash alike, which keeps this consistent with Equals.
        return (int)_NativeInstance;
    }

    /// <summary>
    /// The disposing flag is ignored, so explicit disposal and finalization do the same release.
    /// </summary>
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        ReleaseUnmanagedResources();
    }

    public void Dispose()
    {
        // Releases first, then suppresses finalization so the finalizer does not repeat the work.
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Runs only if Dispose was never called, and deletes the native object only when the wrapper
    /// owns it.
    /// </summary>
    ~NativeObjectBase15()
    {
        Dispose(false);
    }

    /// <summary>
    /// Leaves the pointer null but sets ownership to true. If a derived type later stores a pointer
    /// in the protected field, that pointer is deleted on release.
    /// </summary>
    public unsafe NativeObjectBase15(NativeObjectBase15.InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }

    public enum InitMode
    {
        Uninitialized = 0
    }
}

/// <summary>
/// Iterator counterpart of NativeObjectBase15, with the same ownership and release rules, for
/// NativeSequence6 iterators.
/// </summary>
public abstract class NativeIteratorBase9 : IDisposable
{
    protected unsafe NativeSequence6.Iterator* _NativeInstance;

    protected bool _DeleteOnFinalize;

    /// <summary>
    /// Frees the iterator through Module1.delete with size 8, then nulls the field. The null check
    /// makes repeated calls harmless.
    /// </summary>
    protected virtual unsafe void DeleteInstance()
    {
        NativeSequence6.Iterator* ptr = _NativeInstance;
        if (ptr != null)
        {
            Module1.delete(ptr, 8u);
            _NativeInstance = null;
        }
    }

    /// <summary>
    /// Both public Iterator constructors below pass false, so iterators wrapped through them are
    /// never deleted by this class.
    /// </summary>
    public unsafe NativeIteratorBase9(NativeSequence6.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    /// <summary>
    /// Same release sequence as the sequence base: delete only when owned, then always clear the
    /// pointer.
    /// </summary>
    private unsafe void ReleaseUnmanagedResources()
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
    public unsafe bool IsDisposed()
    {
        return this != null && _NativeInstance != null ? false : true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public override unsafe bool Equals(object obj)
    {
        // Identity is pointer equality, the same rule as the sequence base. The nested Iterator
        // overrides this with a field comparison.
        if (this.GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return _NativeInstance == ((NativeIteratorBase9)obj)._NativeInstance;
        }

        return false;
    }

    public override unsafe int GetHashCode()
    {
        // Truncating pointer hash. Iterator replaces it with one matching its own Equals.
        return (int)_NativeInstance;
    }

    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        ReleaseUnmanagedResources();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    ~NativeIteratorBase9()
    {
        Dispose(false);
    }

    /// <summary>
    /// Uninitialized mode: null pointer with ownership set, mirroring the sequence base.
    /// </summary>
    public unsafe NativeIteratorBase9(NativeIteratorBase9.InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }

    public enum InitMode
    {
        Uninitialized = 0
    }
}

/// <summary>A sequence of sequences of shapes.</summary>
/// <br>This class implements the definition of sequences. Sequences are one-dimensional containers which are : ordered by
/// index and iterable.</br>
public sealed class BRepOffsetAPI_SequenceOfSequenceOfShape : NativeObjectBase15, ITopToolsSequenceOfShapeList
{
    /// <summary>
    /// Item theIndex (1-based), found by walking the sequence nodes from the first one. The inner
    /// sequence is copied into a new native block of its own. No range check is made.
    /// </summary>
    public unsafe TopTools_SequenceOfShape Value(int theIndex)
    {
        // Native lookup walks from the first node to item theIndex (1-based). An out-of-range
        // index is not checked on this side.
        byte* __item = Module1.NCollection_Sequence_Value(_NativeInstance, theIndex);
        // A fresh 28-byte native block receives the copy, so the returned wrapper does not point
        // into this sequence's node.
        var __copy = (global::NativeShapeSequence*)Module1.@new(28u);
        // A plain byte copy of the 28 bytes at the item. No copy constructor runs, so any pointers
        // inside the item are copied as they stand.
        Buffer.MemoryCopy(__item, __copy, 28, 28);
        GC.KeepAlive(this);
        return new TopTools_SequenceOfShape(__copy);
    }

    /// <summary>
    /// Borrowed wrapper (ownership false). Disposing it leaves the native sequence alive.
    /// </summary>
    public unsafe BRepOffsetAPI_SequenceOfSequenceOfShape(NativeSequence6* nativeInstance)
        : base(nativeInstance, false)
    {
    }

    /// <summary>You should never use this constructor directly. It is public so that a factory function can create handles from
    /// pointers.</summary>
    public unsafe BRepOffsetAPI_SequenceOfSequenceOfShape(ref NativeSequence6 nativeInstance)
        : base((NativeSequence6*)Unsafe.AsPointer(ref nativeInstance), false)
    {
    }

    public unsafe NativeSequence6* NativeInstance => _NativeInstance;

    /// <summary>Const methods</summary>
    public unsafe int Size()
    {
        // The element count lives at byte offset 24 of the native sequence. Length, Upper, IsEmpty
        // and both enumerators read this same field.
        int ret = *(int*)((byte*)_NativeInstance + 24L);
        GC.KeepAlive(this);
        return ret;
    }

    /// <summary>Const methods</summary>
    public unsafe int Length()
    {
        int ret = *(int*)((byte*)_NativeInstance + 24L);
        GC.KeepAlive(this);
        return ret;
    }

    public int Lower()
    {
        GC.KeepAlive(this);
        // The lower bound is fixed at 1, so valid indices run 1..Length(). For an empty sequence
        // Lower() is 1 and Upper() is 0.
        return 1;
    }

    public unsafe int Upper()
    {
        int ret = *(int*)((byte*)_NativeInstance + 24L);
        GC.KeepAlive(this);
        return ret;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsEmpty()
    {
        // Empty exactly when the count field at offset 24 is zero.
        bool ret = *(int*)((byte*)_NativeInstance + 24L) == 0;
        GC.KeepAlive(this);
        return ret;
    }

    /// <summary>Non-const methods</summary>
    public unsafe void Reverse()
    {
        // Reversal is done by the base-sequence routine. The pointer is cast because that routine
        // takes the untyped base.
        Module1.aivi((NCollection_BaseSequence*)_NativeInstance);
        GC.KeepAlive(this);
    }

    public unsafe void Exchange(int I, int J)
    {
        Module1.aivj((NCollection_BaseSequence*)_NativeInstance, I, J);
        GC.KeepAlive(this);
    }

    public unsafe void Append(TopTools_SequenceOfShape theItem)
    {
        // Only the inner sequence's pointer is passed. Whether it is copied or linked is decided
        // by the native routine.
        Module1.rxo(_NativeInstance, theItem.NativeInstance);
        GC.KeepAlive(this);
    }

    public unsafe void Prepend(TopTools_SequenceOfShape theItem)
    {
        Module1.rxn(_NativeInstance, theItem.NativeInstance);
        GC.KeepAlive(this);
    }

    public unsafe void InsertBefore(int theIndex, TopTools_SequenceOfShape theItem)
    {
        NativeShapeSequence* ptr = theItem.NativeInstance;
        // Uses the same routine as InsertAfter, with an index one lower. InsertBefore(3) passes 2,
        // and InsertBefore(1) passes 0.
        Module1.rxl(_NativeInstance, theIndex - 1, ptr);
        GC.KeepAlive(this);
    }

    public unsafe void InsertAfter(Iterator thePosition, TopTools_SequenceOfShape theItem)
    {
        // The iterator's native pointer marks the position. The new item is placed after the item
        // that iterator refers to.
        Module1.rxl(_NativeInstance, thePosition.NativeInstance, theItem.NativeInstance);
        GC.KeepAlive(this);
    }

    public unsafe void Split(int theIndex, BRepOffsetAPI_SequenceOfSequenceOfShape theSeq)
    {
        NativeSequence6* intPtr = theSeq._NativeInstance;
        NativeSequence6* ptr = _NativeInstance;
        // First passes theSeq together with the address at byte offset 4 of this sequence. The
        // base-sequence split at theIndex into theSeq is then called with both sequences. The two
        // calls run in this order.
        Module1.scn(intPtr, (global::opencascade.NativeSequenceNode*)((byte*)ptr + 4L));
        Module1.aivn((NCollection_BaseSequence*)ptr, theIndex, (NCollection_BaseSequence*)intPtr);
        GC.KeepAlive(this);
    }

    public unsafe void SetValue(int theIndex, TopTools_SequenceOfShape theItem)
    {
        NativeShapeSequence* ptr = theItem.NativeInstance;
        // allh looks up the slot for theIndex, and rzm receives that slot together with theItem's
        // pointer.
        Module1.rzm(Module1.allh(_NativeInstance, theIndex), ptr);
        GC.KeepAlive(this);
    }

    public unsafe IEnumerator<TopTools_SequenceOfShape> GetEnumerator()
    {
        // The count is read once here. The enumerator receives the fixed bounds 1 and count, not a
        // live view of the length.
        int count = *(int*)((byte*)_NativeInstance + 24L);
        GC.KeepAlive(this);
        GC.KeepAlive(this);
        return new ShapeSequenceEnumerator(this, 1, count);
    }

    public unsafe IEnumerator GetEnumerator2()
    {
        int count = *(int*)((byte*)_NativeInstance + 24L);
        GC.KeepAlive(this);
        GC.KeepAlive(this);
        // Same bounds as the generic enumerator. Only the return type differs.
        return new ShapeSequenceEnumerator(this, 1, count);
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        // The explicit non-generic IEnumerable path goes through GetEnumerator2, so foreach over
        // either interface gets the same range.
        return GetEnumerator2();
    }

    /// <summary>
    /// Wraps a native NativeSequence6 iterator. Both constructors borrow the pointer and never
    /// delete it.
    /// </summary>
    public sealed class Iterator : NativeIteratorBase9
    {
        /// <summary>
        /// An iterator built from a raw pointer is borrowed and never deleted, as is one built by
        /// the ref constructor.
        /// </summary>
        public unsafe Iterator(NativeSequence6.Iterator* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        /// <summary>You should never use this constructor directly. It is public so that a factory function can create handles from
        /// pointers.</summary>
        public unsafe Iterator(ref NativeSequence6.Iterator nativeInstance)
            : base((NativeSequence6.Iterator*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }

        public unsafe NativeSequence6.Iterator* NativeInstance => _NativeInstance;

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool More()
        {
            // Reads the leading int field of the native iterator. Any nonzero value counts as
            // having a current item.
            bool ret = *(int*)_NativeInstance != 0;
            GC.KeepAlive(this);
            return ret;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsEqual(Iterator theOther)
        {
            // Compares only the leading int field of each iterator. theOther must not be null,
            // since its field is read directly.
            bool ret = *(int*)_NativeInstance == *(int*)theOther._NativeInstance;
            GC.KeepAlive(this);
            return ret;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public sealed override unsafe bool Equals(object obj)
        {
            // The same reference is equal without touching native memory.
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
            // Iterator is sealed, so in practice only another Iterator passes this check.
            if (!type.Equals(type2) && !type2.IsSubclassOf(type))
            {
                GC.KeepAlive(this);
                return false;
            }

            Iterator iterator = (Iterator)obj;
            // Same rule as IsEqual. Two separate wrappers whose native iterators share the leading
            // field compare equal.
            bool result = *(int*)_NativeInstance == *(int*)iterator._NativeInstance;
            GC.KeepAlive(this);
            return result;
        }

        public override unsafe int GetHashCode()
        {
            // Hashes the same leading native field that Equals compares, so equal iterators hash alike.
            int ret = _NativeInstance != null ? *(int*)_NativeInstance : 0;
            GC.KeepAlive(this);
            return ret;
        }
    }
}

public abstract partial class NativeCollectionBase4 : IDisposable
{
    /// <summary>
    /// Same pointer-plus-ownership scheme as NativeObjectBase15, here over NativeSequence3.
    /// </summary>
    protected unsafe NativeSequence3* _NativeInstance;

    protected bool _DeleteOnFinalize;

    public unsafe NativeCollectionBase4(NativeSequence3* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    /// <summary>
    /// Deletes only when owned and always clears the pointer, so repeated Dispose or finalization
    /// is harmless.
    /// </summary>
    private unsafe void ReleaseUnmanagedResources()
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
    public unsafe bool IsDisposed()
    {
        return this != null && _NativeInstance != null ? false : true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public override unsafe bool Equals(object obj)
    {
        if (this.GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            // Equality is native pointer identity, as in the other bases.
            return _NativeInstance == ((NativeCollectionBase4)obj)._NativeInstance;
        }

        return false;
    }

    public override unsafe int GetHashCode()
    {
        // Truncating pointer hash, consistent with pointer-identity Equals.
        return (int)_NativeInstance;
    }

    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        ReleaseUnmanagedResources();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    ~NativeCollectionBase4()
    {
        Dispose(false);
    }

    /// <summary>
    /// Uninitialized mode: null pointer with ownership preset to true.
    /// </summary>
    public unsafe NativeCollectionBase4(NativeCollectionBase4.InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }

    public enum InitMode
    {
        Uninitialized = 0
    }
}

/// <summary>
/// Iterator base for NativeSequence3, matching NativeIteratorBase9 line for line apart from the
/// pointer type.
/// </summary>
public abstract class NativeCollectionIteratorBase2 : IDisposable
{
    protected unsafe NativeSequence3.Iterator* _NativeInstance;

    protected bool _DeleteOnFinalize;

    protected virtual unsafe void DeleteInstance()
    {
        NativeSequence3.Iterator* ptr = _NativeInstance;
        if (ptr != null)
        {
            // Frees the 8-byte iterator block and nulls the field, so a later release skips it.
            Module1.delete(ptr, 8u);
            _NativeInstance = null;
        }
    }

    public unsafe NativeCollectionIteratorBase2(NativeSequence3.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    private unsafe void ReleaseUnmanagedResources()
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
    public unsafe bool IsDisposed()
    {
        return this != null && _NativeInstance != null ? false : true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public override unsafe bool Equals(object obj)
    {
        if (this.GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return _NativeInstance == ((NativeCollectionIteratorBase2)obj)._NativeInstance;
        }

        return false;
    }

    public override unsafe int GetHashCode()
    {
        return (int)_NativeInstance;
    }

    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        ReleaseUnmanagedResources();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    ~NativeCollectionIteratorBase2()
    {
        Dispose(false);
    }

    /// <summary>
    /// Uninitialized mode: null pointer with ownership set.
    /// </summary>
    public unsafe NativeCollectionIteratorBase2(NativeCollectionIteratorBase2.InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }

    public enum InitMode
    {
        Uninitialized = 0
    }
}
