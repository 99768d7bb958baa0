/*
 * Exposes a native array of entity-owner handles whose index range can be moved. The element
 * pointer is at offset 0, the lower bound at offset 4 and the length at offset 8. Every bound and
 * index method derives its answer from these fields, so moving the range never touches the
 * elements. Enumeration gives EntityOwnerEnumerator the current Lower and Upper values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using opencascade;


namespace TELVIBEX.Occt
{

    public sealed unsafe partial class AIS_NArray1OfEntityOwner : EntityOwnerArrayHandle, ISelectMgrEntityOwnerList
    {
        public AIS_NArray1OfEntityOwner(ref NativeEntityOwnerArray nativeInstance) : base((NativeEntityOwnerArray*) Unsafe.AsPointer(ref nativeInstance), false) { }
        public AIS_NArray1OfEntityOwner(NativeEntityOwnerArray* nativeInstance) : base(nativeInstance, true) { }
        public NativeEntityOwnerArray* NativeInstance => _NativeInstance;

        public int Size()
        {
            var __ret = * (int*)((ulong)_NativeInstance + 8ul);;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Reads the same field as Size, so the two always agree.
        /// </summary>
        public int Length()
        {
            var __ret = * (int*)((ulong)_NativeInstance + 8ul);;
            GC.KeepAlive(this);
            return __ret;
        }

        [return : MarshalAs(UnmanagedType.U1)]
        public bool IsEmpty()
        {
            // Only the length decides emptiness; the lower bound plays no part.
            var __ret = (* (int*)((ulong)_NativeInstance + 8ul) == 0) ? 1 : 0;
            GC.KeepAlive(this);
            return __ret == 1  ;
        }

        public int Lower()
        {
            var __ret = * (int*)((ulong)_NativeInstance + 4ul);;
            GC.KeepAlive(this);
            return __ret;
        }

        public int Upper()
        {
            // Upper is lower + length - 1, so lower 1 with length 5 gives 5. A length of 0 gives
            // lower - 1, an empty range.
            var __ret = * (int*)((ulong)_NativeInstance + 4ul) + * (int*)((ulong)_NativeInstance + 8ul) - 1;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Rewrites only the lower bound, which shifts the whole range while leaving the data in
        /// place. With length 5, a theLower of 10 makes Upper 14.
        /// </summary>
        public void UpdateLowerBound(int theLower)
        {
            * (int*)((ulong)_NativeInstance + 4ul) = theLower;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Keeps the length and moves the lower bound so that Upper equals theUpper. With length 5,
        /// a theUpper of 9 sets the lower bound to 5.
        /// </summary>
        public void UpdateUpperBound(int theUpper)
        {
            * (int*)((ulong)_NativeInstance + 4ul) = theUpper - * (int*)((ulong)_NativeInstance + 8ul) + 1;
            GC.KeepAlive(this);
        }

        public void Resize(int theLower, int theUpper, [MarshalAs(UnmanagedType.U1)] bool theToCopyData)
        {
            // Unlike the UpdateLowerBound and UpdateUpperBound methods, this passes both bounds
            // and the copy flag to Module1.ajlq instead of rewriting a field in place.
            Module1.ajlq(_NativeInstance, theLower, theUpper, theToCopyData);
            GC.KeepAlive(this);
        }

        [return : MarshalAs(UnmanagedType.U1)]
        public bool IsDeletable()
        {
            // A single byte at offset 16 is read, and any non-zero value means true.
            var __ret = * (byte*)((ulong)_NativeInstance + 16ul) != 0  ;
            GC.KeepAlive(this);
            return __ret;
        }
        /// <summary>
        /// Element at theIndex (Lower to Upper), unchecked. Elements are handles stored from the data
        /// pointer at offset 0; a null handle gives null.
        /// </summary>
        public SelectMgr_EntityOwner Value(int theIndex)
        {
            var handles = (global::SelectMgr_EntityOwner**)(*(nint*)_NativeInstance);
            // The index is rebased by the lower bound, so with lower 1, theIndex 3 reads slot 2.
            var owner = handles[theIndex - *(int*)((ulong)_NativeInstance + 4ul)];
            GC.KeepAlive(this);
            return SelectMgr_EntityOwner.CreateDowncasted(owner);
        }

        public IEnumerator<SelectMgr_EntityOwner> GetEnumerator()
        {
            int low = * (int*)((ulong)_NativeInstance + 4ul);;
            GC.KeepAlive(this);
            // The enumerator receives the range as plain ints, fixed at the time of this call.
            return new EntityOwnerEnumerator(this, low, Upper());
        }

        public IEnumerator GetEnumerator2()
        {
            int low = * (int*)((ulong)_NativeInstance + 4ul);;
            GC.KeepAlive(this);
            return new EntityOwnerEnumerator(this, low, Upper());
        }

        /// <summary>
        /// The non-generic interface path goes through GetEnumerator2, which builds the same
        /// enumerator over the same range.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator2();
        }
    }
}
