/*
 * Gives a native sequence of Extrema_POnSurf items a 1-based view. Lower is fixed at 1, while
 * Size, Length and Upper all read the same int at offset 24, so they always agree. Edits pass
 * native pointers to Module1 routines, and the methods that touch native memory call GC.KeepAlive
 * after the access. Value hands out items as borrowing Extrema_POnSurf wrappers. The nested
 * Iterator, built on IteratorBase3, tests progress and equality by reading the first int of its
 * native state.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace TELVIBEX.Occt;
public abstract unsafe class IteratorBase3 : IDisposable
{

    protected SequenceNative.Iterator* _NativeInstance;
    protected bool _DeleteOnFinalize;

    public IteratorBase3(SequenceNative.Iterator* instance, bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    public IteratorBase3(InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }

    ~IteratorBase3()
    {
        Dispose(false);
    }

    protected virtual void DeleteInstance()
    {
        SequenceNative.Iterator* nativePtr = _NativeInstance;
        if (nativePtr != null)
        {
            // Frees an owned iterator by passing it with 8u to Module1.delete, then clears the
            // field.
            Module1.delete(nativePtr, 8u);
            _NativeInstance = null;
        }
    }

    private void ReleaseNative()
    {
        if (_NativeInstance != null)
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
        return _NativeInstance == null;
    }

    public override bool Equals(object obj)
    {
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return _NativeInstance == ((IteratorBase3)obj)._NativeInstance;
        }
        return false;
    }

    public override int GetHashCode()
    {
        return (int)_NativeInstance;
    }

    protected virtual void Dispose(bool disposing)
    {
        ReleaseNative();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    public enum InitMode
    {
        Uninitialized = 0,
    }
}

public unsafe sealed class Extrema_SequenceOfPOnSurf : NativeValueBase3, IExtremaPOnSurfList
{
    /// <summary>
    /// The item at theIndex, read through the native collection.
    /// </summary>
    public unsafe Extrema_POnSurf Value(int theIndex)
    {
        // Returns null when Module1 gives back no item. Otherwise the wrapper uses the
        // single-argument constructor, so disposing it leaves the item in the sequence untouched.
        var __item = Module1.Extrema_SequenceOfPOnSurf_Value(_NativeInstance, theIndex);
        GC.KeepAlive(this);
        return __item == null ? null : new Extrema_POnSurf(__item);
    }


    public Extrema_SequenceOfPOnSurf(SequenceNative* nativeInstance) : base(nativeInstance, false)
    {
    }

    public Extrema_SequenceOfPOnSurf(SequenceNative* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
    {
    }

    public SequenceNative* NativeInstance
    {
        get
        {
            return _NativeInstance;
        }
    }

    public int Size()
    {
        int ret = *(int*)((nint)_NativeInstance + 24);
        GC.KeepAlive(this);
        return ret;
    }

    public int Length()
    {
        int ret = *(int*)((nint)_NativeInstance + 24);
        GC.KeepAlive(this);
        return ret;
    }

    public int Lower()
    {
        // Constant lower bound. For example, a sequence of 3 items spans indices 1 to 3, and an
        // empty one has Upper 0, below Lower.
        int ret = 1;
        GC.KeepAlive(this);
        return ret;
    }

    public int Upper()
    {
        int ret = *(int*)((nint)_NativeInstance + 24);
        GC.KeepAlive(this);
        return ret;
    }

    public bool IsEmpty()
    {
        // Empty exactly when the count at offset 24 is zero, the same value Size returns.
        bool ret = *(int*)((nint)_NativeInstance + 24) == 0;
        GC.KeepAlive(this);
        return ret;
    }

    public void Reverse()
    {
        Module1.aivi((NCollection_BaseSequence*)this.NativeInstance);
        GC.KeepAlive(this);
    }

    public void Exchange(int I, int J)
    {
        Module1.aivj((NCollection_BaseSequence*)this.NativeInstance, I, J);
        GC.KeepAlive(this);
    }

    public void Append(Extrema_POnSurf theItem)
    {
        // theItem must not be null, since its NativeInstance is read to hand the item to
        // Module1.srf.
        Module1.srf(this.NativeInstance, theItem.NativeInstance);
        GC.KeepAlive(this);
    }

    public void Prepend(Extrema_POnSurf theItem)
    {
        Module1.sre(this.NativeInstance, theItem.NativeInstance);
        GC.KeepAlive(this);
    }

    public void InsertBefore(int theIndex, Extrema_POnSurf theItem)
    {
        global::Extrema_POnSurf* itemPtr = theItem.NativeInstance;
        // The 1-based index is shifted down by one before Module1.srb. For example, theIndex 3 is
        // sent as 2. InsertAfter uses an overload of srb that takes the iterator's pointer
        // instead.
        Module1.srb(this.NativeInstance, theIndex - 1, itemPtr);
        GC.KeepAlive(this);
    }

    public void InsertAfter(Iterator thePosition, Extrema_POnSurf theItem)
    {
        Module1.srb(this.NativeInstance, thePosition.NativeInstance, theItem.NativeInstance);
        GC.KeepAlive(this);
    }

    public void Split(int theIndex, Extrema_SequenceOfPOnSurf theSeq)
    {
        SequenceNative* seqPtr = theSeq.NativeInstance;
        SequenceNative* selfPtr = this.NativeInstance;
        // First Module1.rhs gets the target sequence and the address 4 bytes past this sequence's
        // pointer, then Module1.aivn gets this sequence, theIndex and the target.
        Module1.rhs(seqPtr, (opencascade.NativeSequenceHeader*)((nint)selfPtr + 4));
        Module1.aivn((NCollection_BaseSequence*)selfPtr, theIndex, (NCollection_BaseSequence*)seqPtr);
        GC.KeepAlive(this);
    }

    public IEnumerator<Extrema_POnSurf> GetEnumerator()
    {
        // The enumerator gets 1 and the count read at this moment, matching Lower and Upper at the
        // time of the call.
        int size = *(int*)((nint)_NativeInstance + 24);
        GC.KeepAlive(this);
        GC.KeepAlive(this);
        return new ExtremaPOnSurfEnumerator(this, 1, size);
    }

    public IEnumerator GetEnumerator2()
    {
        int size = *(int*)((nint)_NativeInstance + 24);
        GC.KeepAlive(this);
        GC.KeepAlive(this);
        return new ExtremaPOnSurfEnumerator(this, 1, size);
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        // The non-generic IEnumerable entry forwards to GetEnumerator2, which builds the same
        // enumerator type.
        return this.GetEnumerator2();
    }

    public sealed class Iterator : IteratorBase3
    {

        public Iterator(SequenceNative.Iterator* nativeInstance) : base(nativeInstance, false)
        {
        }

        public Iterator(SequenceNative.Iterator* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
        {
        }

        public SequenceNative.Iterator* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }

        public bool More()
        {
            // More is true while the first int of the native iterator state is nonzero.
            bool ret = *(int*)_NativeInstance != 0 ? true : false;
            GC.KeepAlive(this);
            return ret;
        }

        public bool IsEqual(Iterator theOther)
        {
            // Two iterators count as equal when that first int matches, even if they are separate
            // native objects.
            bool ret = *(int*)_NativeInstance == *(int*)theOther._NativeInstance;
            GC.KeepAlive(this);
            return ret;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if (ReferenceEquals(null, obj))
            {
                GC.KeepAlive(this);
                return false;
            }

            // Rejects obj when its type is neither this type nor a subclass of it, so the cast
            // below cannot fail.
            if (this.GetType() != obj.GetType() && (obj.GetType().IsSubclassOf(this.GetType()) == false))
            {
                GC.KeepAlive(this);
                return false;
            }

            Iterator item = (Iterator)(obj);

            // Uses the same test as IsEqual, so Equals and IsEqual give the same answer.
            bool ret = *(int*)_NativeInstance == *(int*)item._NativeInstance;
            GC.KeepAlive(this);
            return ret;

        }
    }

}
