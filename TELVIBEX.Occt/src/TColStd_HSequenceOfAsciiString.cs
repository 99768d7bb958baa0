/*
 * Wraps a native sequence of ASCII strings behind a managed list interface. The base class stores
 * the native address moved forward by 28 bytes, so every member moves it back by 28 before use.
 * The element count is read directly from 24 bytes into the native object, and indices run from 1
 * to that count. ChangeValue, ChangeFirst and ChangeLast allocate and return a separate string
 * object filled from the element, while SetValue writes into the stored element. The nested
 * Iterator walks the sequence through a native cursor.
 */
namespace TELVIBEX.Occt
{
    using cs = global::System;
    using cr = global::System.Runtime;
    using cri = global::System.Runtime.InteropServices;
    using ci = global::System.Runtime.CompilerServices;
    using csc = global::System.Collections.Generic;
    using scg = global::System.Collections.Generic;
    using cio = global::System.IO;
    using System.Collections;
    using System.Collections.Generic;
    public sealed unsafe class TColStd_HSequenceOfAsciiString : Standard_Transient, ITCollectionAsciiStringList
    {
        /// <summary>
        /// Same item as ChangeValue: a copy of the item at theIndex.
        /// </summary>
        public TCollection_AsciiString Value(int theIndex)
        {
            return ChangeValue(theIndex);
        }

        /// <summary>
        /// The pointer handed to the base is nativeInstance + 28. For example, a native object at
        /// 0x1000 is stored as 0x101C, and NativeInstance turns it back into 0x1000.
        /// </summary>
        public TColStd_HSequenceOfAsciiString(global::TColStd_HSequenceOfAsciiString* nativeInstance) : base((global::Standard_Transient*) ((nuint) nativeInstance + 28u))
        {
        }
        public global::TColStd_HSequenceOfAsciiString* NativeInstance
        {
            get
            {
                // A null stored pointer yields null rather than an address wrapped around 28 bytes
                // below zero.
                return (global::TColStd_HSequenceOfAsciiString*) ((_NativeInstance != null) ? ((nuint) _NativeInstance - 28u) : 0);
            }
        }
        public void Append(TColStd_SequenceOfAsciiString theSequence)
        {
            global::Module1.aexq((global::NativeAsciiSequence*) ((_NativeInstance != null) ? ((nuint) _NativeInstance - 28) : 0), (global::NativeAsciiSequence*) theSequence.NativeInstance);
            // Keeps the wrapper reachable until the native call returns, so the garbage collector
            // cannot finalize it while native code still uses its address; every member ends this
            // way.
            global::System.GC.KeepAlive(this);
        }
        public void Append(TCollection_AsciiString theItem)
        {
            global::Module1.aexq((global::NativeAsciiSequence*) ((_NativeInstance != null) ? ((nuint) _NativeInstance - 28) : 0), (global::TCollection_AsciiString*) theItem.NativeInstance);
            global::System.GC.KeepAlive(this);
        }
        /// <summary>
        /// Size, Length and Upper all read the same count field at native offset 24, so they always
        /// agree; with three items each returns 3.
        /// </summary>
        public int Size()
        {
            int result = *(int*) ((_NativeInstance != null ? ((nuint) _NativeInstance - 28u) : 0) + 24u);
            global::System.GC.KeepAlive(this);
            return result;
        }
        public int Length()
        {
            int result = *(int*) ((_NativeInstance != null ? ((nuint) _NativeInstance - 28u) : 0) + 24u);
            global::System.GC.KeepAlive(this);
            return result;
        }
        /// <summary>
        /// Fixed at 1 because the sequence is 1-based. Valid indices run from Lower to Upper, for
        /// example 1..3 for three items, and the range 1..0 holds nothing when the sequence is
        /// empty.
        /// </summary>
        public int Lower()
        {
            global::System.GC.KeepAlive(this);
            return 1;
        }
        public int Upper()
        {
            int result = *(int*) ((_NativeInstance != null ? ((nuint) _NativeInstance - 28u) : 0) + 24u);
            global::System.GC.KeepAlive(this);
            return result;
        }
        /// <summary>
        /// Empty exactly when the count field at offset 24 is zero.
        /// </summary>
        public bool IsEmpty()
        {
            bool result = *(int*) ((_NativeInstance != null ? ((nuint) _NativeInstance - 28u) : 0) + 24u) == 0;
            global::System.GC.KeepAlive(this);
            return result;
        }
        public void Reverse()
        {
            global::Module1.aivi((global::NCollection_BaseSequence*) ((_NativeInstance != null) ? ((nuint) _NativeInstance - 28) : 0));
            global::System.GC.KeepAlive(this);
        }
        public void Exchange(int I, int J)
        {
            global::Module1.aivj((global::NCollection_BaseSequence*) ((_NativeInstance != null) ? ((nuint) _NativeInstance - 28) : 0), I, J);
            global::System.GC.KeepAlive(this);
        }
        public void Prepend(TCollection_AsciiString theItem)
        {
            global::Module1.aeak((global::NativeAsciiSequence*) ((_NativeInstance != null) ? ((nuint) _NativeInstance - 28) : 0), (global::TCollection_AsciiString*) theItem.NativeInstance);
            global::System.GC.KeepAlive(this);
        }
        /// <summary>
        /// The native call takes the index one lower than given, so InsertBefore(1, s) passes 0,
        /// and InsertBefore(4, s) on three items passes 3.
        /// </summary>
        public void InsertBefore(int theIndex, TCollection_AsciiString theItem)
        {
            global::Module1.aeai((global::NativeAsciiSequence*) ((_NativeInstance != null) ? ((nuint) _NativeInstance - 28) : 0), theIndex - 1, (global::TCollection_AsciiString*) theItem.NativeInstance);
            global::System.GC.KeepAlive(this);
        }
        /// <summary>
        /// Uses the iterator overload of aeai, passing the iterator's native cursor as the
        /// position.
        /// </summary>
        public void InsertAfter(TColStd_HSequenceOfAsciiString.Iterator thePosition, TCollection_AsciiString theItem)
        {
            global::Module1.aeai((global::NativeAsciiSequence*) ((_NativeInstance != null) ? ((nuint) _NativeInstance - 28) : 0), (global::NativeAsciiSequence.Iterator*) thePosition.NativeInstance, (global::TCollection_AsciiString*) theItem.NativeInstance);
            global::System.GC.KeepAlive(this);
        }
        /// <summary>
        /// Both sequences are moved back by 28 to their native start. First, afht gets theSeq's
        /// native object together with this sequence's address plus 4. Only then does aivn receive
        /// this sequence, theIndex and theSeq, so the two calls must stay in that order.
        /// </summary>
        public void Split(int theIndex, TColStd_HSequenceOfAsciiString theSeq)
        {
            nuint sequence = (_NativeInstance != null) ? ((nuint) _NativeInstance - 28u) : 0;
            nuint other = (theSeq._NativeInstance != null) ? ((nuint) theSeq._NativeInstance - 28u) : 0;
            global::Module1.afht((global::NativeAsciiSequence*) other, (opencascade.NativeSequenceHeader*) (sequence + 4u));
            global::Module1.aivn((global::NCollection_BaseSequence*) sequence, theIndex, (global::NCollection_BaseSequence*) other);
            global::System.GC.KeepAlive(this);
        }
        /// <summary>
        /// Builds a separate 8-byte string object and assigns the first element into it, rather
        /// than wrapping the element's own storage; SetValue is the way to write an element back.
        /// </summary>
        public TCollection_AsciiString ChangeFirst()
        {
            global::TCollection_AsciiString* memory = (global::TCollection_AsciiString*) global::Module1.aipf(8u);
            global::TCollection_AsciiString* copy = null;
            bool constructed = false;
            // If constructing the string throws, the finally block frees the raw 8 bytes because
            // constructed never became true; on success the memory is kept for the result.
            try
            {
                if (memory != null)
                {
                    copy = global::Module1.ajew(memory);
                }
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    global::Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>) (&global::Module1.ReleaseMemory), (void*) memory);
                }
            }
            nuint sequence = (_NativeInstance != null) ? ((nuint) _NativeInstance - 28u) : 0;
            global::TCollection_AsciiString* first = global::Module1.arez((global::NativeAsciiSequence*) sequence);
            global::Module1.AssignAsciiString(copy, first);
            global::System.GC.KeepAlive(this);
            // A null allocation gives a null result instead of a wrapper.
            return copy == null ? null : new TCollection_AsciiString(copy);
        }
        /// <summary>
        /// Same steps as ChangeFirst, but the source element comes from arex.
        /// </summary>
        public TCollection_AsciiString ChangeLast()
        {
            global::TCollection_AsciiString* memory = (global::TCollection_AsciiString*) global::Module1.aipf(8u);
            global::TCollection_AsciiString* copy = null;
            bool constructed = false;
            try
            {
                if (memory != null)
                {
                    copy = global::Module1.ajew(memory);
                }
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    global::Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>) (&global::Module1.ReleaseMemory), (void*) memory);
                }
            }
            nuint sequence = (_NativeInstance != null) ? ((nuint) _NativeInstance - 28u) : 0;
            global::TCollection_AsciiString* last = global::Module1.arex((global::NativeAsciiSequence*) sequence);
            global::Module1.AssignAsciiString(copy, last);
            global::System.GC.KeepAlive(this);
            return copy == null ? null : new TCollection_AsciiString(copy);
        }
        /// <summary>
        /// theIndex goes to arev unchanged, unlike InsertBefore, which subtracts 1; Value forwards
        /// here.
        /// </summary>
        public TCollection_AsciiString ChangeValue(int theIndex)
        {
            global::TCollection_AsciiString* memory = (global::TCollection_AsciiString*) global::Module1.aipf(8u);
            global::TCollection_AsciiString* copy = null;
            bool constructed = false;
            try
            {
                if (memory != null)
                {
                    copy = global::Module1.ajew(memory);
                }
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    global::Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>) (&global::Module1.ReleaseMemory), (void*) memory);
                }
            }
            nuint sequence = (_NativeInstance != null) ? ((nuint) _NativeInstance - 28u) : 0;
            global::TCollection_AsciiString* value = global::Module1.arev((global::NativeAsciiSequence*) sequence, theIndex);
            global::Module1.AssignAsciiString(copy, value);
            global::System.GC.KeepAlive(this);
            return copy == null ? null : new TCollection_AsciiString(copy);
        }
        /// <summary>
        /// Unlike ChangeValue, this assigns theItem into the element slot that arev returns, so the
        /// change lands in the sequence itself.
        /// </summary>
        public void SetValue(int theIndex, TCollection_AsciiString theItem)
        {
            global::Module1.AssignAsciiString(global::Module1.arev((global::NativeAsciiSequence*) ((_NativeInstance != null) ? ((nuint) _NativeInstance - 28) : 0), theIndex), (global::TCollection_AsciiString*) theItem.NativeInstance);
            global::System.GC.KeepAlive(this);
        }
        /// <summary>
        /// Wraps the pointer directly; the constructor applies the +28 shift.
        /// </summary>
        public static TColStd_HSequenceOfAsciiString CreateDowncasted(global::TColStd_HSequenceOfAsciiString* instance)
        {
            return new TColStd_HSequenceOfAsciiString(instance);
        }
        /// <summary>
        /// Reads Lower and Upper once, when the enumerator is created; for three items it gets the
        /// bounds 1 and 3.
        /// </summary>
        public csc::IEnumerator<TCollection_AsciiString> GetEnumerator()
        {
            return new global::TELVIBEX.Occt.AsciiStringEnumerator(this, Lower(), Upper());
        }
        public global::System.Collections.IEnumerator GetEnumerator2()
        {
            return new global::TELVIBEX.Occt.AsciiStringEnumerator(this, Lower(), Upper());
        }
        /// <summary>
        /// The non-generic IEnumerable path goes through GetEnumerator2, so both paths build the
        /// same enumerator type.
        /// </summary>
        global::System.Collections.IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator2();
        }
        /// <summary>
        /// Wraps a native cursor. The ref constructor passes false as the ownership flag and the
        /// pointer constructor passes true.
        /// </summary>
        public sealed class Iterator : NativeSequenceIteratorBase
        {
            public Iterator(ref global::NativeAsciiSequence.Iterator nativeInstance) : base((global::TELVIBEX.Occt.NativeAsciiSequence.Iterator*)(global::NativeAsciiSequence.Iterator*) ci::Unsafe.AsPointer(ref nativeInstance), false)
            {
            }
            public Iterator(global::NativeAsciiSequence.Iterator* nativeInstance) : base((global::TELVIBEX.Occt.NativeAsciiSequence.Iterator*)nativeInstance, true)
            {
            }
            public global::NativeAsciiSequence.Iterator* NativeInstance
            {
                get
                {
                    return (global::NativeAsciiSequence.Iterator*) _NativeInstance;
                }
            }
            public bool More()
            {
                // A non-zero value in the cursor's first int field means a current element exists.
                bool result = *(int*) ((nuint) this._NativeInstance) != 0;
                global::System.GC.KeepAlive(this);
                return result;
            }
            public TCollection_AsciiString ChangeValue()
            {
                global::TCollection_AsciiString* memory = (global::TCollection_AsciiString*) global::Module1.aipf(8u);
                global::TCollection_AsciiString* copy = null;
                bool constructed = false;
                try
                {
                    if (memory != null)
                    {
                        copy = global::Module1.ajew(memory);
                    }
                    constructed = true;
                }
                finally
                {
                    if (!constructed)
                    {
                        global::Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>) (&global::Module1.ReleaseMemory), (void*) memory);
                    }
                }
                // The cursor's first field is read as a pointer, and the string sits 8 bytes past
                // the address it holds; that string is assigned into the newly built object.
                global::Module1.AssignAsciiString(copy, (global::TCollection_AsciiString*) (*(nint*) this._NativeInstance + 8));
                global::System.GC.KeepAlive(this);
                return copy == null ? null : new TCollection_AsciiString(copy);
            }
            public bool IsEqual(TColStd_HSequenceOfAsciiString.Iterator theOther)
            {
                // Compares only the two cursors' first int fields, not the string values.
                bool result = *(int*) ((nuint) this._NativeInstance) == *(int*) theOther._NativeInstance;
                global::System.GC.KeepAlive(this);
                return result;
            }
            public sealed override bool Equals(object? obj)
            {
                bool result;
                global::System.Type type0, type1;
                if (global::System.Object.ReferenceEquals(this, obj))
                {
                    return true;
                }
                if (global::System.Object.ReferenceEquals(null, obj))
                {
                    global::System.GC.KeepAlive(this);
                    return false;
                }
                type0 = base.GetType();
                type1 = obj.GetType();
                // Accepts obj when its type is exactly this type or derives from it; anything else
                // is unequal without touching native memory.
                if (!type0.Equals(type1) && !type1.IsSubclassOf(type0))
                {
                    global::System.GC.KeepAlive(this);
                    return false;
                }
                TColStd_HSequenceOfAsciiString.Iterator ref_obj2 = (TColStd_HSequenceOfAsciiString.Iterator) obj;
                result = *(int*) ((nuint) this._NativeInstance) == *(int*) ref_obj2._NativeInstance;
                global::System.GC.KeepAlive(this);
                return result;
            }
        }
    }
}
