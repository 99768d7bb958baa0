using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

/// <summary>
/// Purpose:     Definition of a sequence of objects,
/// indexed from 1 to N.<br/>
/// You use a Sequence when you want to store and retrieve<br/>
/// objects ordered in a container class to access them rapidly<br/>
/// without bothering in their hashcode as you would do with maps.
/// </summary>
public sealed unsafe class TColStd_SequenceOfAsciiString : NativeSequenceBase2, ITCollectionAsciiStringList
{
    /// <summary>
    /// Same item as ChangeValue: a copy of the item at theIndex.
    /// </summary>
    public TCollection_AsciiString Value(int theIndex)
    {
        return ChangeValue(theIndex);
    }

    public TColStd_SequenceOfAsciiString(NativeAsciiSequence* nativeInstance) : base(nativeInstance, false)
    {
    }
    public TColStd_SequenceOfAsciiString(ref NativeAsciiSequence nativeInstance) : base((NativeAsciiSequence*)Unsafe.AsPointer(ref nativeInstance), false)
    {
    }

    public NativeAsciiSequence* NativeInstance => _NativeInstance;

    /// <summary>
    /// Size
    /// </summary>
    /// <returns>int</returns>
    public int Size()
    {
        // The item count is read from byte offset 24. Length and Upper read the same field, so all
        // three always agree.
        int size = *(int*)((nint)_NativeInstance + 24);
        GC.KeepAlive(this);
        return size;
    }
    /// <summary>
    /// Length
    /// </summary>
    /// <returns>int</returns>
    public int Length()
    {
        int length = *(int*)((nint)_NativeInstance + 24);
        GC.KeepAlive(this);
        return length;
    }
    /// <summary>
    /// Lower
    /// </summary>
    /// <returns>int</returns>
    public int Lower()
    {
        // Indexing is 1-based. For three items, Lower is 1 and Upper is 3, and an empty sequence
        // gives Upper 0.
        GC.KeepAlive(this);
        return 1;
    }
    /// <summary>
    /// Upper
    /// </summary>
    /// <returns>int</returns>
    public int Upper()
    {
        int upper = *(int*)((nint)_NativeInstance + 24);
        GC.KeepAlive(this);
        return upper;
    }
    /// <summary>
    /// Returns True if the sequence is empty - Length = 0
    /// </summary>
    /// <returns>bool</returns>
    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsEmpty()
    {
        bool empty = *(int*)((nint)_NativeInstance + 24) == 0;
        GC.KeepAlive(this);
        return empty;
    }
    /// <summary>
    /// Reverses the order of items in the sequence.
    /// </summary>
    public void Reverse()
    {
        Module1.aivi((NCollection_BaseSequence*)_NativeInstance);
        GC.KeepAlive(this);
    }
    /// <summary>
    /// Exchanges the two items at positions I and J
    /// </summary>
    /// <param name="I">The param of int</param>
    /// <param name="J">The param of int</param>
    public void Exchange(int I, int J)
    {
        Module1.aivj((NCollection_BaseSequence*)_NativeInstance, I, J);
        GC.KeepAlive(this);
    }
    /// <summary>
    /// Appends an element after the last element in the sequence
    /// </summary>
    /// <param name="theItem">The param of TCollection_AsciiString</param>
    public void Append(TCollection_AsciiString theItem)
    {
        Module1.aexq(_NativeInstance, theItem.NativeInstance);
        GC.KeepAlive(this);
    }
    /// <summary>
    /// Prepend
    /// </summary>
    /// <param name="theItem">The param of TCollection_AsciiString</param>
    public void Prepend(TCollection_AsciiString theItem)
    {
        Module1.aeak(_NativeInstance, theItem.NativeInstance);
        GC.KeepAlive(this);
    }
    /// <summary>
    /// Inserts a new item before the item at position Index in the
    /// sequence.<br/>
    /// Raises OutOfRange If Index is not in the bounds of the sequence
    /// </summary>
    /// <param name="theIndex">The param of int</param>
    /// <param name="theItem">The param of TCollection_AsciiString</param>
    public void InsertBefore(int theIndex, TCollection_AsciiString theItem)
    {
        global::TCollection_AsciiString* local_theItem = theItem.NativeInstance;
        // Insert-before is done as insert-after at theIndex - 1. For example, theIndex 1 becomes
        // after 0, which puts the item at the front.
        Module1.aeai(_NativeInstance, theIndex - 1, local_theItem);
        GC.KeepAlive(this);
    }
    /// <summary>
    /// Inserts a new item after an Iterator position
    /// </summary>
    /// <param name="thePosition">The param of TColStd_SequenceOfAsciiString::Iterator&amp;</param>
    /// <param name="theItem">The param of TCollection_AsciiString</param>
    public void InsertAfter(TColStd_SequenceOfAsciiString.Iterator thePosition, TCollection_AsciiString theItem)
    {
        Module1.aeai(_NativeInstance, thePosition.NativeInstance, theItem.NativeInstance);
        GC.KeepAlive(this);
    }
    /// <summary>
    /// Split
    /// </summary>
    /// <param name="theIndex">The param of int</param>
    /// <param name="theSeq">The param of TColStd_SequenceOfAsciiString&amp;</param>
    public void Split(int theIndex, TColStd_SequenceOfAsciiString theSeq)
    {
        NativeAsciiSequence* local_theSeq = theSeq._NativeInstance;
        NativeAsciiSequence* local_this = _NativeInstance;
        // theSeq is prepared from a field of this sequence before the split, so its earlier
        // contents do not survive. This step must precede the move.
        Module1.afht(local_theSeq, (global::opencascade.NativeSequenceNode*)((nint)local_this + 4));
        // Items from theIndex onward move into theSeq, and this sequence keeps the rest.
        Module1.aivn((NCollection_BaseSequence*)local_this, theIndex, (NCollection_BaseSequence*)local_theSeq);
        GC.KeepAlive(this);
    }
    /// <summary>
    /// Returns a copy of the first item in the sequence
    /// </summary>
    /// <returns>TCollection_AsciiString</returns>
    public TCollection_AsciiString ChangeFirst()
    {
        // The result is a fresh string copied from the first item. Editing it does not change the
        // sequence, so use SetValue to write.
        global::TCollection_AsciiString* copy = AllocateAsciiString();
        global::TCollection_AsciiString* source = Module1.arez(_NativeInstance);
        Module1.AssignAsciiString(copy, source);
        GC.KeepAlive(this);
        return copy == null ? null : new TCollection_AsciiString(copy);
    }
    /// <summary>
    /// Returns a copy of the last item in the sequence
    /// </summary>
    /// <returns>TCollection_AsciiString</returns>
    public TCollection_AsciiString ChangeLast()
    {
        global::TCollection_AsciiString* copy = AllocateAsciiString();
        global::TCollection_AsciiString* source = Module1.arex(_NativeInstance);
        Module1.AssignAsciiString(copy, source);
        GC.KeepAlive(this);
        return copy == null ? null : new TCollection_AsciiString(copy);
    }
    /// <summary>
    /// Returns a copy of the item at position theIndex in the sequence
    /// </summary>
    /// <param name="theIndex">The param of int</param>
    /// <returns>TCollection_AsciiString</returns>
    public TCollection_AsciiString ChangeValue(int theIndex)
    {
        global::TCollection_AsciiString* copy = AllocateAsciiString();
        // theIndex is 1-based, in the range Lower to Upper.
        global::TCollection_AsciiString* source = Module1.arev(_NativeInstance, theIndex);
        Module1.AssignAsciiString(copy, source);
        GC.KeepAlive(this);
        return copy == null ? null : new TCollection_AsciiString(copy);
    }
    /// <summary>
    /// Sets the item at position theIndex in the sequence
    /// </summary>
    /// <param name="theIndex">The param of int</param>
    /// <param name="theItem">The param of TCollection_AsciiString</param>
    public void SetValue(int theIndex, TCollection_AsciiString theItem)
    {
        global::TCollection_AsciiString* local_theItem = theItem.NativeInstance;
        // Assigns theItem into the stored string in place, so the sequence keeps its own copy, not
        // theItem's instance.
        Module1.AssignAsciiString(Module1.arev(_NativeInstance, theIndex), local_theItem);
        GC.KeepAlive(this);
    }

    public System.Collections.Generic.IEnumerator<TCollection_AsciiString> GetEnumerator()
    {
        // Upper is captured once, so items appended during enumeration are not visited. An empty
        // sequence yields nothing.
        int upper = Upper();
        GC.KeepAlive(this);
        return new AsciiStringEnumerator(this, 1, upper);
    }
    public System.Collections.IEnumerator GetEnumerator2()
    {
        int upper = Upper();
        GC.KeepAlive(this);
        return new AsciiStringEnumerator(this, 1, upper);
    }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return GetEnumerator2();
    }

    /// <summary>
    /// Allocates and default-constructs an 8-byte string. If the constructor throws, the memory is
    /// freed, and a null allocation returns null, so callers return null.
    /// </summary>
    private static global::TCollection_AsciiString* AllocateAsciiString()
    {
        global::TCollection_AsciiString* memory = (global::TCollection_AsciiString*)Module1.aipf(8u);
        global::TCollection_AsciiString* created;
        bool constructed = false;
        try
        {
            created = memory != null ? Module1.ajew(memory) : (global::TCollection_AsciiString*)null;
            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>)(&Module1.ReleaseMemory), (void*)memory);
            }
        }
        return created;
    }

    public sealed unsafe class Iterator : NativeSequenceIteratorBase
    {
        public Iterator(NativeAsciiSequence.Iterator* nativeInstance) : base(nativeInstance, false)
        {
        }
        public Iterator(ref NativeAsciiSequence.Iterator nativeInstance) : base((NativeAsciiSequence.Iterator*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }

        public NativeAsciiSequence.Iterator* NativeInstance => _NativeInstance;

        [return: MarshalAs(UnmanagedType.U1)]
        public bool More()
        {
            // The first word is the current node, and zero means the iterator is past the end.
            bool hasNode = *(int*)_NativeInstance != 0;
            GC.KeepAlive(this);
            return hasNode;
        }
        /// <summary>
        /// Returns a copy of the current item
        /// </summary>
        /// <returns>TCollection_AsciiString</returns>
        public TCollection_AsciiString ChangeValue()
        {
            global::TCollection_AsciiString* copy = AllocateAsciiString();
            Module1.AssignAsciiString(copy, (global::TCollection_AsciiString*)(*(int*)_NativeInstance + 8));
            GC.KeepAlive(this);
            return copy == null ? null : new TCollection_AsciiString(copy);
        }
        /// <summary>
        /// IsEqual
        /// </summary>
        /// <param name="theOther">The param of TColStd_SequenceOfAsciiString::Iterator&amp;</param>
        /// <returns>bool</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsEqual(TColStd_SequenceOfAsciiString.Iterator theOther)
        {
            // Iterators are equal when they sit on the same node, even if they are separate native
            // iterators.
            bool equal = *(int*)_NativeInstance == *(int*)theOther._NativeInstance;
            GC.KeepAlive(this);
            return equal;
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public sealed override bool Equals(object? obj)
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
            Type local_left = base.GetType();
            Type local_right = obj.GetType();
            // Accepts the same type or a subclass. Unlike the base class, this compares current
            // nodes, not iterator addresses.
            if (!local_left.Equals(local_right) && !local_right.IsSubclassOf(local_left))
            {
                GC.KeepAlive(this);
                return false;
            }
            Iterator local_anObject = (Iterator)obj;
            bool local_equal = *(int*)_NativeInstance == *(int*)local_anObject._NativeInstance;
            GC.KeepAlive(this);
            return local_equal;
        }
    }
}
