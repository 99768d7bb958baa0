/*
 * Presents a native NativeExtStringSequence as a 1-based managed list of
 * TCollection_ExtendedString items. Size, Length, Upper and IsEmpty read the item count straight
 * from the native memory, and Lower is fixed at 1. Edits such as Reverse, Exchange, Append,
 * Prepend, the inserts and Split pass the native pointer to Module1 routines. The item getters
 * each build a fresh native string, apply Module1.ajsy with it and the stored item, and wrap the
 * result. Enumeration covers indices 1 through the count read when the enumerator is created. The
 * nested Iterator wraps a native iterator whose first field points at its current node.
 */
namespace TELVIBEX.Occt
{
    public sealed unsafe class TColStd_SequenceOfExtendedString : TELVIBEX.Occt.NativeHandleCollectionBase, TELVIBEX.Occt.ITCollectionExtendedStringList
    {
        /// <summary>
        /// Without an ownership argument the wrapper does not own the native sequence, so its
        /// release never deletes it.
        /// </summary>
        public TColStd_SequenceOfExtendedString(TELVIBEX.Occt.NativeExtStringSequence* nativeInstance) : base((NativeHandleCollection*)nativeInstance, false)
        {
        }
        /// <summary>
        /// The pointer is passed to the base as a NativeHandleCollection*, and deleteOnFinalize
        /// decides whether this wrapper frees it.
        /// </summary>
        public TColStd_SequenceOfExtendedString(TELVIBEX.Occt.NativeExtStringSequence* nativeInstance, bool deleteOnFinalize) : base((NativeHandleCollection*)nativeInstance, deleteOnFinalize)
        {
        }
        /// <summary>
        /// Casts the base's stored pointer back to the sequence type for callers that pass it to
        /// native code.
        /// </summary>
        public TELVIBEX.Occt.NativeExtStringSequence* NativeInstance
        {
            get => (TELVIBEX.Occt.NativeExtStringSequence*)_NativeInstance;
        }
        /// <summary>
        /// The item count is the int at byte offset 24 of the native sequence; KeepAlive stops the
        /// wrapper from being finalized while that memory is read.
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
        /// Indexing is 1-based, so with 3 items Lower is 1 and Upper is 3.
        /// </summary>
        public int Lower()
        {
            var __CSRet = 1;
            System.GC.KeepAlive(this);
            return __CSRet;
        }
        /// <summary>
        /// Upper equals the count at offset 24, so it is 0 for an empty sequence, below Lower.
        /// </summary>
        public int Upper()
        {
            var __retval = *(int*)((byte*)_NativeInstance + 24);
            System.GC.KeepAlive(this);
            return __retval;
        }
        /// <summary>
        /// True exactly when the count at offset 24 is 0.
        /// </summary>
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public bool IsEmpty()
        {
            var __retval = (*(int*)((byte*)_NativeInstance + 24) == 0);
            System.GC.KeepAlive(this);
            return __retval;
        }
        /// <summary>
        /// Works on the sequence through its NCollection_BaseSequence view, as Exchange and Split
        /// also do.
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
        /// Only the item's native pointer reaches Module1.aexc.
        /// </summary>
        public void Append(TELVIBEX.Occt.TCollection_ExtendedString theItem)
        {
            Module1.aexc(_NativeInstance, theItem.NativeInstance);
            System.GC.KeepAlive(this);
        }
        public void Prepend(TELVIBEX.Occt.TCollection_ExtendedString theItem)
        {
            Module1.adzx(_NativeInstance, theItem.NativeInstance);
            System.GC.KeepAlive(this);
        }
        /// <summary>
        /// The position passed to Module1.adzv is theIndex - 1, so InsertBefore(3, item) passes 2.
        /// </summary>
        public void InsertBefore(int theIndex, TELVIBEX.Occt.TCollection_ExtendedString theItem)
        {
            var arg_theItem = theItem.NativeInstance;
            var this_ = _NativeInstance;
            Module1.adzv(this_, theIndex - 1, arg_theItem);
            System.GC.KeepAlive(this);
        }
        /// <summary>
        /// Calls the same Module1.adzv overload family as InsertBefore, but with the iterator's
        /// native pointer in place of a number.
        /// </summary>
        public void InsertAfter(TELVIBEX.Occt.TColStd_SequenceOfExtendedString.Iterator thePosition, TELVIBEX.Occt.TCollection_ExtendedString theItem)
        {
            Module1.adzv(_NativeInstance, thePosition.NativeInstance, theItem.NativeInstance);
            System.GC.KeepAlive(this);
        }
        /// <summary>
        /// Works on theSeq's native sequence: Module1.ofi runs first with it and the address 4
        /// bytes into this sequence, then Module1.aivn gets this sequence, theIndex and theSeq.
        /// </summary>
        public void Split(int theIndex, TELVIBEX.Occt.TColStd_SequenceOfExtendedString theSeq)
        {
            var __dst = theSeq._NativeInstance;
            var this_ = _NativeInstance;
            var __src_0 = (global::opencascade.NativeSequenceHeader*)((byte*)this_ + 4);
            Module1.ofi(__dst, __src_0);
            Module1.aivn((NCollection_BaseSequence*)this_, theIndex, (NCollection_BaseSequence*)__dst);
            System.GC.KeepAlive(this);
        }
        public TELVIBEX.Occt.TCollection_ExtendedString ChangeFirst()
        {
            // An 8-byte block comes from Module1.aipf and is set up by Module1.ajsz only when the
            // block is non-null.
            var __output0 = (global::TCollection_ExtendedString*)Module1.aipf(8);
            global::TCollection_ExtendedString* __retval0;
            try
            {
                if (__output0 != null)
                {
                    __retval0 = Module1.ajsz(__output0);
                }
                else
                {
                    __retval0 = null;
                }
            }
            catch
            {
                // If setup throws, the block is handed to Module1.___CxxCallUnwindDelDtor with
                // FreeBlock before the exception is rethrown, so the allocation is not lost.
                Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>)(&Module1.FreeBlock), __output0);
                throw;
            }
            // Module1.aret gives the first item's address, which ajsy then uses together with the
            // new string.
            var __retval1 = Module1.aret(_NativeInstance);
            Module1.ajsy(__retval0, __retval1);
            System.GC.KeepAlive(this);
            // The caller gets a new wrapper around the freshly built string, or null if the
            // allocation returned null.
            var __CSRet = (__retval0 == null) ? null : new TELVIBEX.Occt.TCollection_ExtendedString(__retval0);
            return __CSRet;
        }
        /// <summary>
        /// Follows the same steps as ChangeFirst, with Module1.arer supplying the last item.
        /// </summary>
        public TELVIBEX.Occt.TCollection_ExtendedString ChangeLast()
        {
            var __output0 = (global::TCollection_ExtendedString*)Module1.aipf(8);
            global::TCollection_ExtendedString* __retval0;
            try
            {
                if (__output0 != null)
                {
                    __retval0 = Module1.ajsz(__output0);
                }
                else
                {
                    __retval0 = null;
                }
            }
            catch
            {
                Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>)(&Module1.FreeBlock), __output0);
                throw;
            }
            var __retval1 = Module1.arer(_NativeInstance);
            Module1.ajsy(__retval0, __retval1);
            System.GC.KeepAlive(this);
            var __CSRet = (__retval0 == null) ? null : new TELVIBEX.Occt.TCollection_ExtendedString(__retval0);
            return __CSRet;
        }
        /// <summary>
        /// Follows the same steps as ChangeFirst, with Module1.arep supplying item theIndex.
        /// </summary>
        public TELVIBEX.Occt.TCollection_ExtendedString ChangeValue(int theIndex)
        {
            var __output0 = (global::TCollection_ExtendedString*)Module1.aipf(8);
            global::TCollection_ExtendedString* __retval0;
            try
            {
                if (__output0 != null)
                {
                    __retval0 = Module1.ajsz(__output0);
                }
                else
                {
                    __retval0 = null;
                }
            }
            catch
            {
                Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>)(&Module1.FreeBlock), __output0);
                throw;
            }
            var __retval1 = Module1.arep(_NativeInstance, theIndex);
            Module1.ajsy(__retval0, __retval1);
            System.GC.KeepAlive(this);
            var __CSRet = (__retval0 == null) ? null : new TELVIBEX.Occt.TCollection_ExtendedString(__retval0);
            return __CSRet;
        }
        /// <summary>
        /// Module1.arep locates item theIndex, and ajsy is applied to that slot with theItem's
        /// native string.
        /// </summary>
        public void SetValue(int theIndex, TELVIBEX.Occt.TCollection_ExtendedString theItem)
        {
            var __src = theItem.NativeInstance;
            var this_ = _NativeInstance;
            global::TCollection_ExtendedString* __dst = Module1.arep(this_, theIndex);
            Module1.ajsy(__dst, __src);
            System.GC.KeepAlive(this);
        }
        /// <summary>
        /// Delegates to ChangeValue, so each call returns a new wrapper built the same way.
        /// </summary>
        public TELVIBEX.Occt.TCollection_ExtendedString Value(int theIndex)
        {
            return ChangeValue(theIndex);
        }

        /// <summary>
        /// The range 1..n is fixed from the count read here; for an empty sequence it is 1..0.
        /// </summary>
        public System.Collections.Generic.IEnumerator<TELVIBEX.Occt.TCollection_ExtendedString> GetEnumerator()
        {
            int n;
            n = *(int*)((byte*)_NativeInstance + 24);
            System.GC.KeepAlive(this);
            var enumFrom = 1;
            var enumTo = n;
            var enumWrapper = new TELVIBEX.Occt.ExtendedStringEnumerator(this, enumFrom, enumTo);
            System.GC.KeepAlive(this);
            return enumWrapper;
        }
        /// <summary>
        /// Builds the same enumerator as GetEnumerator, for the non-generic interface.
        /// </summary>
        public System.Collections.IEnumerator GetEnumerator2()
        {
            int n;
            n = *(int*)((byte*)_NativeInstance + 24);
            System.GC.KeepAlive(this);
            var enumFrom = 1;
            var enumTo = n;
            var enumWrapper = new TELVIBEX.Occt.ExtendedStringEnumerator(this, enumFrom, enumTo);
            System.GC.KeepAlive(this);
            return enumWrapper;
        }
        /// <summary>
        /// Routes the non-generic IEnumerable call to GetEnumerator2.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator2();
        }
        /// <summary>
        /// Wraps a native iterator. Both its Equals override and IsEqual compare the node each
        /// iterator points at, not the iterator addresses.
        /// </summary>
        public sealed unsafe class Iterator : TELVIBEX.Occt.NativeExtStringIteratorBase
        {
            public Iterator(TELVIBEX.Occt.NativeExtStringSequence.Iterator* nativeInstance) : base(nativeInstance, false)
            {
            }
            public Iterator(TELVIBEX.Occt.NativeExtStringSequence.Iterator* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
            {
            }
            public TELVIBEX.Occt.NativeExtStringSequence.Iterator* NativeInstance
            {
                get => _NativeInstance;
            }
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
            public bool More()
            {
                var __CSRet = (*(TELVIBEX.Occt.NativeExtStringSequence.Iterator**)_NativeInstance != null);
                System.GC.KeepAlive(this);
                return __CSRet;
            }
            /// <summary>
            /// Builds a new string the same way the sequence's getters do, but from the current
            /// node.
            /// </summary>
            public TELVIBEX.Occt.TCollection_ExtendedString ChangeValue()
            {
                var __output0 = (global::TCollection_ExtendedString*)Module1.aipf(8);
                global::TCollection_ExtendedString* __retval0;
                try
                {
                    if (__output0 != null)
                    {
                        __retval0 = Module1.ajsz(__output0);
                    }
                    else
                    {
                        __retval0 = null;
                    }
                }
                catch
                {
                    Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>)(&Module1.FreeBlock), __output0);
                    throw;
                }
                // The item lies 8 bytes past the address of the current node.
                var __retval1 = (global::TCollection_ExtendedString*)(*(byte**)_NativeInstance + 8);
                Module1.ajsy(__retval0, __retval1);
                System.GC.KeepAlive(this);
                var __CSRet = (__retval0 == null) ? null : new TELVIBEX.Occt.TCollection_ExtendedString(__retval0);
                return __CSRet;
            }
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
            public bool IsEqual(TELVIBEX.Occt.TColStd_SequenceOfExtendedString.Iterator theOther)
            {
                var __CSRet = (*(TELVIBEX.Occt.NativeExtStringSequence.Iterator**)_NativeInstance == *(TELVIBEX.Occt.NativeExtStringSequence.Iterator**)theOther.NativeInstance);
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
                    var __CSRet = (*(TELVIBEX.Occt.NativeExtStringSequence.Iterator**)_NativeInstance == *(TELVIBEX.Occt.NativeExtStringSequence.Iterator**)((global::TELVIBEX.Occt.TColStd_SequenceOfExtendedString.Iterator)obj).NativeInstance);
                    System.GC.KeepAlive(this);
                    return __CSRet;
                }
            }
        }
    }
}
