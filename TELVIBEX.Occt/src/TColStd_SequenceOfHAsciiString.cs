/*
 * Presents a native NativeAsciiSequence of handles as a 1-based managed list of
 * TCollection_HAsciiString. Item access goes through Module1.NCollection_Sequence_Value, and each
 * stored handle is turned into a managed object with CreateDowncasted. Size, Length, Upper and
 * IsEmpty read the count at byte offset 24 of the native sequence, and Lower is always 1. Reverse,
 * Exchange and Split hand the native pointer to Module1 routines. Enumeration covers indices 1
 * through the count read when it starts. The nested Iterator follows the node pointer stored in a
 * native iterator.
 */
namespace TELVIBEX.Occt
{
    public sealed unsafe class TColStd_SequenceOfHAsciiString : TELVIBEX.Occt.NativeAsciiSequenceBase, TELVIBEX.Occt.ITCollectionHAsciiStringList
    {
        /// <summary>
        /// Item theIndex (1-based), found by walking the sequence nodes from the first one. No
        /// range check is made.
        /// Items are handles: the 4-byte object address is read and wrapped; a null handle gives null.
        /// </summary>
        public unsafe TCollection_HAsciiString Value(int theIndex)
        {
            byte* __item = Module1.NCollection_Sequence_Value(_NativeInstance, theIndex);
            var __object = (global::TCollection_HAsciiString*)*(uint*)__item;
            // KeepAlive comes after both reads, so the wrapper, and with it the native sequence,
            // cannot be finalized while the item is located.
            GC.KeepAlive(this);
            return TCollection_HAsciiString.CreateDowncasted(__object);
        }

        /// <summary>
        /// Without an ownership argument the wrapper does not own the native sequence, so disposing
        /// it leaves the native memory alone.
        /// </summary>
        public TColStd_SequenceOfHAsciiString(TELVIBEX.Occt.NativeAsciiSequence* nativeInstance) : base(nativeInstance, false)
        {
        }
        /// <summary>
        /// deleteOnFinalize decides whether this wrapper's release deletes the native sequence.
        /// </summary>
        public TColStd_SequenceOfHAsciiString(TELVIBEX.Occt.NativeAsciiSequence* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
        {
        }
        public TELVIBEX.Occt.NativeAsciiSequence* NativeInstance
        {
            get => _NativeInstance;
        }
        /// <summary>
        /// The count lives at byte offset 24; Length and Upper read the same field.
        /// </summary>
        public int Size()
        {
            var __retval = *(int*)((byte*)_NativeInstance + 24);
            System.GC.KeepAlive(this);
            return __retval;
        }
        public int Length()
        {
            var __retval = *(int*)((byte*)_NativeInstance + 24);
            System.GC.KeepAlive(this);
            return __retval;
        }
        /// <summary>
        /// Indices start at 1, so a 4-item sequence spans 1 to 4.
        /// </summary>
        public int Lower()
        {
            var __CSRet = 1;
            System.GC.KeepAlive(this);
            return __CSRet;
        }
        public int Upper()
        {
            var __retval = *(int*)((byte*)_NativeInstance + 24);
            System.GC.KeepAlive(this);
            return __retval;
        }
        /// <summary>
        /// True exactly when the count at offset 24 is 0, which also makes Upper 0.
        /// </summary>
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public bool IsEmpty()
        {
            var __retval = (*(int*)((byte*)_NativeInstance + 24) == 0);
            System.GC.KeepAlive(this);
            return __retval;
        }
        /// <summary>
        /// Module1.aivi gets the sequence through its NCollection_BaseSequence view.
        /// </summary>
        public void Reverse()
        {
            Module1.aivi((NCollection_BaseSequence*)_NativeInstance);
            System.GC.KeepAlive(this);
        }
        public void Exchange(int I, int J)
        {
            Module1.aivj((NCollection_BaseSequence*)_NativeInstance, I, J);
            System.GC.KeepAlive(this);
        }
        /// <summary>
        /// Module1.afhk runs first with theSeq's native sequence and the address 4 bytes into this
        /// one; then Module1.aivn gets this sequence, theIndex and theSeq, in that order.
        /// </summary>
        public void Split(int theIndex, TELVIBEX.Occt.TColStd_SequenceOfHAsciiString theSeq)
        {
            var __dst = theSeq._NativeInstance;
            var this_ = _NativeInstance;
            var __src_0 = (global::opencascade.NativeSequenceHeader*)((byte*)this_ + 4);
            Module1.afhk(__dst, __src_0);
            Module1.aivn((NCollection_BaseSequence*)this_, theIndex, (NCollection_BaseSequence*)__dst);
            System.GC.KeepAlive(this);
        }
        /// <summary>
        /// Creates an HAsciiStringEnumerator over 1..n, with n read at this moment; an empty
        /// sequence gives 1..0.
        /// </summary>
        public System.Collections.Generic.IEnumerator<TELVIBEX.Occt.TCollection_HAsciiString> GetEnumerator()
        {
            int n;
            n = *(int*)((byte*)_NativeInstance + 24);
            System.GC.KeepAlive(this);
            var enumFrom = 1;
            var enumTo = n;
            var enumWrapper = new TELVIBEX.Occt.HAsciiStringEnumerator(this, enumFrom, enumTo);
            System.GC.KeepAlive(this);
            return enumWrapper;
        }
        /// <summary>
        /// Builds the same enumerator for the non-generic interface.
        /// </summary>
        public System.Collections.IEnumerator GetEnumerator2()
        {
            int n;
            n = *(int*)((byte*)_NativeInstance + 24);
            System.GC.KeepAlive(this);
            var enumFrom = 1;
            var enumTo = n;
            var enumWrapper = new TELVIBEX.Occt.HAsciiStringEnumerator(this, enumFrom, enumTo);
            System.GC.KeepAlive(this);
            return enumWrapper;
        }
        /// <summary>
        /// Sends the non-generic IEnumerable call to GetEnumerator2.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator2();
        }
        /// <summary>
        /// Wraps a native iterator whose first field holds the current node pointer.
        /// </summary>
        public sealed unsafe class Iterator : TELVIBEX.Occt.NativeAsciiIteratorBase
        {
            public Iterator(TELVIBEX.Occt.NativeAsciiSequence.Iterator* nativeInstance) : base(nativeInstance, false)
            {
            }
            public Iterator(TELVIBEX.Occt.NativeAsciiSequence.Iterator* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
            {
            }
            public TELVIBEX.Occt.NativeAsciiSequence.Iterator* NativeInstance
            {
                get => _NativeInstance;
            }
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
            public bool More()
            {
                var __CSRet = (*(TELVIBEX.Occt.NativeAsciiSequence.Iterator**)_NativeInstance != null);
                System.GC.KeepAlive(this);
                return __CSRet;
            }
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
            public bool IsEqual(TELVIBEX.Occt.TColStd_SequenceOfHAsciiString.Iterator theOther)
            {
                var __CSRet = (*(TELVIBEX.Occt.NativeAsciiSequence.Iterator**)_NativeInstance == *(TELVIBEX.Occt.NativeAsciiSequence.Iterator**)theOther.NativeInstance);
                System.GC.KeepAlive(this);
                return __CSRet;
            }
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
            public override bool Equals(object obj)
            {
                if (object.ReferenceEquals(this, obj))
                {
                    return true;
                }
                else if (object.ReferenceEquals(null, obj))
                {
                    System.GC.KeepAlive(this);
                    return false;
                }
                else if (!GetType().Equals(obj.GetType()) && !obj.GetType().IsSubclassOf(GetType()))
                {
                    System.GC.KeepAlive(this);
                    return false;
                }
                else
                {
                    var __CSRet = (*(TELVIBEX.Occt.NativeAsciiSequence.Iterator**)_NativeInstance == *(TELVIBEX.Occt.NativeAsciiSequence.Iterator**)((global::TELVIBEX.Occt.TColStd_SequenceOfHAsciiString.Iterator)obj).NativeInstance);
                    System.GC.KeepAlive(this);
                    return __CSRet;
                }
            }
        }
    }
}
