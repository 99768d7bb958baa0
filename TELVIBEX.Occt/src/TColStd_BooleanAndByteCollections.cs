/*
 * Exposes native boolean sequences and arrays of booleans, bytes and ASCII strings as managed
 * classes that read native memory directly through pointers at fixed byte offsets, and call
 * Module1 functions where native logic is needed. NativeObject3 holds a raw native pointer and a
 * flag that decides whether releasing the wrapper also deletes the native object; the sequence's
 * nested Iterator builds on it. The three array wrappers are built from a pointer to the native
 * array but hand their base class an address 20 bytes further in. The members that touch array
 * fields subtract 20 again, then read the lower bound at +4, the length at +8, the element data
 * pointer at +12 and a flag byte at +16. Most members end with GC.KeepAlive(this), so the wrapper
 * cannot be collected, and its finalizer cannot release the native object, while a native access
 * is still running.
 */
using System.Collections.Generic;
using System.Collections;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt {
    /// <summary>
    /// Non-owning or owning holder for a native pointer, depending on _DeleteOnFinalize. Dispose
    /// and the finalizer both go through DangerousReleaseCore, which clears the pointer, so
    /// IsDisposed turns true after either one. Equals and GetHashCode use the pointer address, so
    /// two distinct wrappers around the same native instance compare equal.
    /// </summary>
    public abstract class NativeObject3 : IDisposable {
        /// <summary>
        /// Its only value, Uninitialized, selects the constructor that leaves the pointer null and
        /// turns deletion on.
        /// </summary>
        public enum InitMode {
            Uninitialized
        }
        
        /// <summary>
        /// After the release the pointer is null, so finalization is suppressed; a later finalizer
        /// would find nothing left to release.
        /// </summary>
        public void Dispose() {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Runs only when the wrapper is collected without Dispose having been called. Whether the
        /// native object is deleted then still depends on _DeleteOnFinalize.
        /// </summary>
        ~NativeObject3() {
            Dispose(disposing: false);
        }
        
        /// <summary>
        /// Does nothing when the pointer is already null. Otherwise it hands the pointer to
        /// Module1.delete and nulls the field. Derived wrappers may override it to delete their
        /// native type in another way.
        /// </summary>
        protected virtual unsafe void DeleteInstance() {
            var instance = _NativeInstance;
            
            if(instance != null) {
                Module1.delete((void*)instance, 8u);
                this._NativeInstance = null;
            }
        }
        
        /// <summary>
        /// Raw address of the wrapped native object; null after release or for wrappers built with
        /// InitMode. IsDisposed, Equals and GetHashCode all read it directly.
        /// </summary>
        protected unsafe NativeBaseObject.Iterator* _NativeInstance;
        
        /// <summary>
        /// Read on both the Dispose and finalizer paths through DangerousReleaseCore. The
        /// pointer-wrapping constructors of the nested Iterator pass false, while the InitMode
        /// constructor sets true.
        /// </summary>
        protected bool _DeleteOnFinalize;
        
        /// <summary>
        /// Stores the given pointer and flag as they are, and calls nothing native.
        /// </summary>
        public unsafe NativeObject3(
            NativeBaseObject.Iterator* instance,
            [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize
        ) {
            this._NativeInstance = (instance);
            this._DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Private forwarder to DangerousReleaseCore.
        /// </summary>
        private void DangerousRelease() {
            DangerousReleaseCore();
        }
        
        /// <summary>
        /// With a live pointer, the native object is deleted only when _DeleteOnFinalize is set,
        /// and the field is then cleared in either case. A second call therefore finds null and
        /// does nothing.
        /// </summary>
        private unsafe void DangerousReleaseCore() {
            if(this != null && this._NativeInstance != null) {
                if(this._DeleteOnFinalize) {
                    this.DeleteInstance();
                }
                
                this._NativeInstance = (null);
            }
        }
        
        /// <summary>
        /// True after release, and true for a wrapper created with InitMode or with a null pointer.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed() {
            return (this._NativeInstance == null);
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(Object obj) {
            if(this.GetType().IsInstanceOfType(obj)) {
                var result = (_NativeInstance == ((NativeObject3)obj)._NativeInstance);
                GC.KeepAlive(this);
                return result;
            }
            
            return false;
        }
        
        /// <summary>
        /// The address is truncated to int by the unchecked cast. Equal pointers always give equal
        /// hashes, so this agrees with Equals, and the bits that are dropped only cause collisions
        /// that Equals then settles.
        /// </summary>
        public override unsafe int GetHashCode() {
            return unchecked((int)_NativeInstance);
        }
        
        /// <summary>
        /// Both branches call DangerousReleaseCore, so native release works the same from Dispose
        /// and from the finalizer. Overrides can add work for the disposing case.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) {
            if(disposing) {
                this.DangerousReleaseCore();
            } else {
                this.DangerousReleaseCore();
            }
        }
        
        /// <summary>
        /// Starts with no native object and turns deletion on, so a pointer assigned to
        /// _NativeInstance later is deleted when the wrapper is released.
        /// </summary>
        public unsafe NativeObject3(InitMode init) {
            this._NativeInstance = (null);
            this._DeleteOnFinalize = true;
        }
    }
        
    /// <summary>
    /// Wraps a native sequence of booleans without owning it, because the base receives false. The
    /// element count sits at byte offset 24 of the native object and indices run from 1. Element
    /// reads go through Module1 functions that return a pointer to the element's byte, and any
    /// nonzero byte counts as true.
    /// </summary>
    public sealed unsafe class TColStd_SequenceOfBoolean : NativeHandleBase2, IBoolList {
        /// <summary>
        /// Wraps existing native instance
        /// </summary>
        /// <param name="nativeInstance">Native instance address - must be != null</param>
        public TColStd_SequenceOfBoolean(NativeBaseObject* nativeInstance) : 
                base(nativeInstance, false) {
        }
        
        /// <summary>
        /// Hands out the raw pointer without GC.KeepAlive, so the caller must keep this wrapper
        /// reachable for as long as it uses the address.
        /// </summary>
        public NativeBaseObject* NativeInstance {
            get {
                return this._NativeInstance;
            }
        }
        
        /// <summary>
        /// First item
        /// </summary>
        public bool ChangeFirst {
            // Reads the byte behind the pointer returned for the first element; any nonzero value
            // gives true.
            [return: MarshalAs(UnmanagedType.U1)]
            get {
                var __ret = *(byte*)Module1.SequenceOfBooleanChangeFirst(this._NativeInstance) != 0;
                GC.KeepAlive(this);
                return __ret;
            }
            // Writes through the returned pointer, so the native sequence changes in place and
            // every wrapper around it sees the new first value.
            [param: MarshalAs(UnmanagedType.U1)]
            set {
                *Module1.SequenceOfBooleanChangeFirst(this._NativeInstance) = value;
                GC.KeepAlive(this);
            }
        }
        
        /// <summary>
        /// Last item
        /// </summary>
        public bool ChangeLast {
            // Same as ChangeFirst but for the pointer returned for the last element.
            [return: MarshalAs(UnmanagedType.U1)]
            get {
                var __ret = *(byte*)Module1.SequenceOfBooleanChangeLast(this._NativeInstance) != 0;
                GC.KeepAlive(this);
                return __ret;
            }
            // Writes the last element in place through the returned pointer.
            [param: MarshalAs(UnmanagedType.U1)]
            set {
                *Module1.SequenceOfBooleanChangeLast(this._NativeInstance) = value;
                GC.KeepAlive(this);
            }
        }
        
        /// <summary>
        /// Size, Length and Upper all read the int at offset 24. For a sequence of three items each
        /// returns 3, while Lower returns 1.
        /// </summary>
        public int Size() {
            var __ret = *(int*)((nint)this._NativeInstance + 24);
            GC.KeepAlive(this);
            return __ret;
        }
        
        public int Length() {
            var __ret = *(int*)((nint)this._NativeInstance + 24);
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// A constant, because indices of this sequence start at 1; no native memory is read.
        /// </summary>
        public int Lower() {
            GC.KeepAlive(this);
            return 1;
        }
        
        /// <summary>
        /// Equal to the count because indexing is 1-based, so an empty sequence gives Upper 0
        /// against Lower 1.
        /// </summary>
        public int Upper() {
            var __ret = *(int*)((nint)this._NativeInstance + 24);
            GC.KeepAlive(this);
            return __ret;
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsEmpty() {
            // The same count field at offset 24, compared with zero.
            var __ret = *(int*)((nint)this._NativeInstance + 24) == 0;
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// Passes the pointer as an NCollection_BaseSequence* so the native helper reorders the
        /// elements in place.
        /// </summary>
        public void Reverse() {
            Module1.BaseSequenceReverse((NCollection_BaseSequence*)this._NativeInstance);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Both indices go to the native helper unchanged; whether they are valid is decided there.
        /// </summary>
        public void Exchange(int I, int J) {
            Module1.BaseSequenceExchange((NCollection_BaseSequence*)this._NativeInstance, I, J);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Two native steps whose order matters: first theSeq is passed to SequenceClear, then both
        /// sequences and theIndex go to BaseSequenceSplit.
        /// </summary>
        public void Split(int theIndex, TColStd_SequenceOfBoolean theSeq) {
            var arg0 = theSeq._NativeInstance;
            
            var arg1 = this._NativeInstance;
            
            // Runs on theSeq before the split, with the address 4 bytes into this sequence as the
            // second argument.
            Module1.SequenceClear(arg0, (opencascade.NativeSequenceHeader*)((nint)arg1 + 4));
            
            // Both pointers are cast to the shared base-sequence type, so the native split works
            // on the same objects this wrapper and theSeq point to.
            Module1.BaseSequenceSplit((NCollection_BaseSequence*)arg1, theIndex, (NCollection_BaseSequence*)arg0);
            
            GC.KeepAlive(this);
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public bool First() {
            // Reads the first element's byte; any nonzero value gives true.
            var __ret = *(byte*)Module1.SequenceOfBooleanFirst(this._NativeInstance) != 0;
            GC.KeepAlive(this);
            return __ret;
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public bool Last() {
            // Reads the last element's byte; any nonzero value gives true.
            var __ret = *(byte*)Module1.SequenceOfBooleanLast(this._NativeInstance) != 0;
            GC.KeepAlive(this);
            return __ret;
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public bool Value(int theIndex) {
            // theIndex is 1-based and passed on unchanged; what happens outside 1..Size is up to
            // the native function.
            var __ret = *(byte*)Module1.SequenceOfBooleanValue(this._NativeInstance, theIndex) != 0;
            GC.KeepAlive(this);
            return __ret;
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public bool ChangeValue(int theIndex) {
            // Gets the element through the mutable-access function and returns its current value
            // as a plain bool.
            var __ret = *(byte*)Module1.SequenceOfBooleanChangeValue(this._NativeInstance, theIndex) != 0;
            GC.KeepAlive(this);
            return __ret;
        }
        
        public IEnumerator<bool> GetEnumerator() {
            // The length is read once, so the enumerator covers indices 1..length as they stood at
            // this call. An empty sequence gives the range 1..0.
            var length = this.Length();
            GC.KeepAlive(this);
            GC.KeepAlive(this);
            return new BoolEnumerator(this, 1, length);
        }
        
        public IEnumerator GetEnumerator2() {
            // Same range as the generic enumerator; the explicit IEnumerable implementation below
            // routes here.
            var length = this.Length();
            GC.KeepAlive(this);
            GC.KeepAlive(this);
            return new BoolEnumerator(this, 1, length);
        }
        
        IEnumerator IEnumerable.GetEnumerator() {
            return this.GetEnumerator2();
        }
        
        /// <summary>
        /// Non-owning wrapper, since it passes false to NativeObject3, around a native iterator.
        /// More, IsEqual and Equals all look only at the first int of the native iterator.
        /// </summary>
        public sealed new unsafe class Iterator : NativeObject3 {
            /// <summary>
            /// Wraps existing native instance
            /// </summary>
            /// <param name="nativeInstance">Native instance address - must be != null</param>
            public Iterator(NativeBaseObject.Iterator* nativeInstance) : 
                    base(nativeInstance, false) {
            }
            
            public NativeBaseObject.Iterator* NativeInstance {
                get {
                    return this._NativeInstance;
                }
            }
            
            [return: MarshalAs(UnmanagedType.U1)]
            public bool More() {
                // A nonzero first int means more items remain; zero means the iteration is
                // finished.
                var __ret = (*(int*)_NativeInstance != 0);
                GC.KeepAlive(this);
                return __ret;
            }
            
            [return: MarshalAs(UnmanagedType.U1)]
            public bool IsEqual(Iterator theOther) {
                // Compares the first int of both iterators, not their addresses; theOther must be
                // non-null and still hold a pointer.
                var __ret = *(int*)this._NativeInstance == *(int*)theOther._NativeInstance;
                GC.KeepAlive(this);
                return __ret;
            }
            
            [return: MarshalAs(UnmanagedType.U1)]
            public sealed override bool Equals(object obj) {
                // Same reference gives true at once; a null obj gives false.
                if(object.ReferenceEquals(this, obj)) {
                    return true;
                }
                
                if(object.ReferenceEquals(null, obj)) {
                    GC.KeepAlive(this);
                    return false;
                }
                
                var t0 = this.GetType();
                var t1 = obj.GetType();
                // obj must be exactly this type or a subclass of it, so an unrelated wrapper type
                // returns false before any cast.
                if(((!t0.Equals(t1)) 
                            && (!t1.IsSubclassOf(t0)))) {
                    GC.KeepAlive(this);
                    return false;
                }
                
                var __Casted = ((Iterator)(obj));
                // After the cast, equality is the same first-int comparison that IsEqual uses.
                var __ret = *(int*)this._NativeInstance == *(int*)__Casted._NativeInstance;
                GC.KeepAlive(this);
                return __ret;
            }
        }
    }
        
    public sealed unsafe partial class TColStd_HArray1OfAsciiString : Standard_Transient, ITCollectionAsciiStringList {
        /// <summary>
        /// Same item as ChangeValue: a copy of the item at theIndex.
        /// </summary>
        public TCollection_AsciiString Value(int theIndex)
        {
            return ChangeValue(theIndex);
        }

        /// <summary>
        /// Wraps existing native instance
        /// </summary>
        /// <param name="nativeInstance">Native instance address - must be != null</param>
        public TColStd_HArray1OfAsciiString(global::TColStd_HArray1OfAsciiString* nativeInstance) : 
                base(((global::Standard_Transient*)((nint)nativeInstance + 20))) {
        }
        
        /// <summary>
        /// Undoes the +20 applied in the constructor to give the address of the native array
        /// itself. The null check keeps a released wrapper from returning an address 20 below zero.
        /// </summary>
        public new global::TColStd_HArray1OfAsciiString* NativeInstance {
            get {
                global::TColStd_HArray1OfAsciiString* this_ptr_ = null;
                if(this._NativeInstance != null) {
                    this_ptr_ = ((global::TColStd_HArray1OfAsciiString*)((nint)this._NativeInstance - 20));
                }
                
                return this_ptr_;
            }
        }
        
        /// <summary>
        /// Copies theValue into each element. The loop runs for the length at +8, and element i
        /// sits at the data pointer (+12) plus i*8. Example: a length of 3 with data at D touches
        /// D, D+8 and D+16; a length of 0 copies nothing.
        /// </summary>
        public void Init(TCollection_AsciiString theValue) {
            global::TColStd_HArray1OfAsciiString* this_ptr_ = null;
            if(this._NativeInstance != null) {
                this_ptr_ = ((global::TColStd_HArray1OfAsciiString*)((nint)this._NativeInstance - 20));
            }
            
            global::TCollection_AsciiString* value = theValue.NativeInstance;
            
            for(uint i = 0u; i < (uint)(*(int*)((nint)this_ptr_ + 8)); ++i) {
                // Elements are 8 bytes apart, the same stride ChangeLast uses.
                var item = (global::TCollection_AsciiString*)((int)(i * 8u) + *(int*)((nint)this_ptr_ + 12));
                Module1.CopyAsciiString(item, value);
            }
            
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Size and Length both read the int at +8 of the native array.
        /// </summary>
        public int Size() {
            global::TColStd_HArray1OfAsciiString* this_ptr_ = null;
            if(this._NativeInstance != null) {
                this_ptr_ = ((global::TColStd_HArray1OfAsciiString*)((nint)this._NativeInstance - 20));
            }
            
            var __ret = *(int*)((nint)this_ptr_ + 8);
            GC.KeepAlive(this);
            return __ret;
        }
        
        public int Length() {
            global::TColStd_HArray1OfAsciiString* this_ptr_ = null;
            if(this._NativeInstance != null) {
                this_ptr_ = ((global::TColStd_HArray1OfAsciiString*)((nint)this._NativeInstance - 20));
            }
            
            var __ret = *(int*)((nint)this_ptr_ + 8);
            GC.KeepAlive(this);
            return __ret;
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsEmpty() {
            global::TColStd_HArray1OfAsciiString* this_ptr_ = null;
            if(this._NativeInstance != null) {
                this_ptr_ = ((global::TColStd_HArray1OfAsciiString*)((nint)this._NativeInstance - 20));
            }
            
            var __ret = *(int*)((nint)this_ptr_ + 8) == 0;
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// The lower bound is stored at +4 and can be any int, unlike the sequence, which is fixed
        /// at 1.
        /// </summary>
        public int Lower() {
            global::TColStd_HArray1OfAsciiString* this_ptr_ = null;
            if(this._NativeInstance != null) {
                this_ptr_ = ((global::TColStd_HArray1OfAsciiString*)((nint)this._NativeInstance - 20));
            }
            
            var __ret = *(int*)((nint)this_ptr_ + 4);
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// Computed as lower + length - 1. Lower 1 with length 5 gives 5; lower 0 with length 0
        /// gives -1, so an empty array has Upper below Lower.
        /// </summary>
        public int Upper() {
            global::TColStd_HArray1OfAsciiString* this_ptr_ = null;
            if(this._NativeInstance != null) {
                this_ptr_ = ((global::TColStd_HArray1OfAsciiString*)((nint)this._NativeInstance - 20));
            }
            
            var __ret = *(int*)((nint)this_ptr_ + 4) + *(int*)((nint)this_ptr_ + 8) - 1;
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// Allocates an 8-byte block and constructs a new string in it. The first element, found at
        /// the data pointer (+12), is then given to CopyAsciiString with the new string as
        /// destination. The returned wrapper refers to that new string, not to the array's element.
        /// </summary>
        public TCollection_AsciiString ChangeFirst() {
            var buffer = (global::TCollection_AsciiString*)Module1.AllocateMemory(8u);
            global::TCollection_AsciiString* __ret = null;
            // Set only after construction returns. If ConstructAsciiString throws, the finally
            // block sees false and hands the buffer to ReleaseMemory through the unwind helper, so
            // the block is not leaked.
            var constructed = false;
            try {
                if(buffer != null) {
                    __ret = Module1.ConstructAsciiString(buffer);
                }
                // When the allocation returned null, construction is skipped and __ret stays null.
                constructed = true;
            }
            finally {
                if(!constructed) {
                    Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>)(&Module1.ReleaseMemory), buffer);
                }
            }
            
            global::TColStd_HArray1OfAsciiString* this_ptr_ = null;
            if(this._NativeInstance != null) {
                this_ptr_ = ((global::TColStd_HArray1OfAsciiString*)((nint)this._NativeInstance - 20));
            }
            
            Module1.CopyAsciiString(__ret, (global::TCollection_AsciiString*)(*(int*)((nint)this_ptr_ + 12)));
            GC.KeepAlive(this);
            TCollection_AsciiString __result0;
            // A null __ret, left when the allocation failed, becomes a null result instead of a
            // wrapper around address zero.
            if((__ret == null)) {
                __result0 = null;
            }
            else {
                __result0 = new TCollection_AsciiString(__ret);
            }
            
            return __result0;
        }
        
        /// <summary>
        /// Builds a new string the same way ChangeFirst does, then copies the last element into it.
        /// </summary>
        public TCollection_AsciiString ChangeLast() {
            var buffer = (global::TCollection_AsciiString*)Module1.AllocateMemory(8u);
            global::TCollection_AsciiString* __ret = null;
            var constructed = false;
            try {
                if(buffer != null) {
                    __ret = Module1.ConstructAsciiString(buffer);
                }
                constructed = true;
            }
            finally {
                if(!constructed) {
                    Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>)(&Module1.ReleaseMemory), buffer);
                }
            }
            
            global::TColStd_HArray1OfAsciiString* this_ptr_ = null;
            if(this._NativeInstance != null) {
                this_ptr_ = ((global::TColStd_HArray1OfAsciiString*)((nint)this._NativeInstance - 20));
            }
            
            // The last element's address is data + length*8 - 8. Example: length 4 with data at D
            // gives D+24, the fourth 8-byte slot.
            var last = (global::TCollection_AsciiString*)(*(int*)((nint)this_ptr_ + 8) * 8 + *(int*)((nint)this_ptr_ + 12) - 8);
            Module1.CopyAsciiString(__ret, last);
            GC.KeepAlive(this);
            TCollection_AsciiString __result0;
            if((__ret == null)) {
                __result0 = null;
            }
            else {
                __result0 = new TCollection_AsciiString(__ret);
            }
            
            return __result0;
        }
        
        /// <summary>
        /// Builds a new string the same way ChangeFirst does, then copies in the element the native
        /// function returns for theIndex.
        /// </summary>
        public TCollection_AsciiString ChangeValue(int theIndex) {
            var buffer = (global::TCollection_AsciiString*)Module1.AllocateMemory(8u);
            global::TCollection_AsciiString* __ret = null;
            var constructed = false;
            try {
                if(buffer != null) {
                    __ret = Module1.ConstructAsciiString(buffer);
                }
                constructed = true;
            }
            finally {
                if(!constructed) {
                    Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>)(&Module1.ReleaseMemory), buffer);
                }
            }
            
            global::TColStd_HArray1OfAsciiString* this_ptr_ = null;
            if(this._NativeInstance != null) {
                this_ptr_ = ((global::TColStd_HArray1OfAsciiString*)((nint)this._NativeInstance - 20));
            }
            
            // The native function receives the raw index, so theIndex is read against the array's
            // own bounds; Value goes through this same path.
            global::TCollection_AsciiString* item = Module1.AsciiStringArrayChangeValue((NativeAsciiStringArray*)this_ptr_, theIndex);
            Module1.CopyAsciiString(__ret, item);
            GC.KeepAlive(this);
            TCollection_AsciiString __result0;
            if((__ret == null)) {
                __result0 = null;
            }
            else {
                __result0 = new TCollection_AsciiString(__ret);
            }
            
            return __result0;
        }
        
        /// <summary>
        /// Passes theItem's native pointer to the native setter, so theItem must be non-null.
        /// </summary>
        public void SetValue(int theIndex, TCollection_AsciiString theItem) {
            global::TColStd_HArray1OfAsciiString* this_ptr_ = null;
            if(this._NativeInstance != null) {
                this_ptr_ = ((global::TColStd_HArray1OfAsciiString*)((nint)this._NativeInstance - 20));
            }
            
            Module1.AsciiStringArraySetValue((NativeAsciiStringArray*)this_ptr_, theIndex, theItem.NativeInstance);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Writes only the lower bound, and the length stays as it is, so Upper moves with it.
        /// Example: lower 1 with length 5 (Upper 5) followed by UpdateLowerBound(0) gives Upper 4.
        /// </summary>
        public void UpdateLowerBound(int theLower) {
            global::TColStd_HArray1OfAsciiString* this_ptr_ = null;
            if(this._NativeInstance != null) {
                this_ptr_ = ((global::TColStd_HArray1OfAsciiString*)((nint)this._NativeInstance - 20));
            }
            
            *(int*)((nint)this_ptr_ + 4) = theLower;
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Sets lower = theUpper - length + 1 so that Upper returns theUpper afterwards. Example:
        /// length 5 with theUpper 10 stores lower 6, and Upper gives 6 + 5 - 1 = 10.
        /// </summary>
        public void UpdateUpperBound(int theUpper) {
            global::TColStd_HArray1OfAsciiString* this_ptr_ = null;
            if(this._NativeInstance != null) {
                this_ptr_ = ((global::TColStd_HArray1OfAsciiString*)((nint)this._NativeInstance - 20));
            }
            
            *(int*)((nint)this_ptr_ + 4) = (theUpper - *(int*)((nint)this_ptr_ + 8) + 1);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Passes the new bounds and the copy flag, marshalled as one byte, to the native resize;
        /// nothing is cached here, so Lower, Upper and Size read the new values afterwards.
        /// </summary>
        public void Resize(
                int theLower, 
                int theUpper, 
                [MarshalAs(UnmanagedType.U1)]
                bool theToCopyData) {
            global::TColStd_HArray1OfAsciiString* this_ptr_ = null;
            if(this._NativeInstance != null) {
                this_ptr_ = ((global::TColStd_HArray1OfAsciiString*)((nint)this._NativeInstance - 20));
            }
            
            Module1.AsciiStringArrayResize((NativeAsciiStringArray*)this_ptr_, theLower, theUpper, theToCopyData);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Reports whether the flag byte at +16 is nonzero.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDeletable() {
            global::TColStd_HArray1OfAsciiString* this_ptr_ = null;
            if(this._NativeInstance != null) {
                this_ptr_ = ((global::TColStd_HArray1OfAsciiString*)((nint)this._NativeInstance - 20));
            }
            
            var __ret = *(byte*)((nint)this_ptr_ + 16);
            GC.KeepAlive(this);
            return (__ret != 0);
        }
        
        /// <summary>
        /// Takes the address of the native array, not of its base at +20; the constructor adds the
        /// offset.
        /// </summary>
        public static TColStd_HArray1OfAsciiString CreateDowncasted(global::TColStd_HArray1OfAsciiString* instance) {
            return new TColStd_HArray1OfAsciiString(instance);
        }

        /// <summary>
        /// Lower and Upper are read once, so the enumerator walks the inclusive range as it stood
        /// when this was called.
        /// </summary>
        public IEnumerator<TCollection_AsciiString> GetEnumerator() {
            return new AsciiStringEnumerator(this, this.Lower(), this.Upper());
        }

        /// <summary>
        /// Same range as the generic enumerator; the explicit IEnumerable implementation routes
        /// here.
        /// </summary>
        public IEnumerator GetEnumerator2() {
            return new AsciiStringEnumerator(this, this.Lower(), this.Upper());
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return this.GetEnumerator2();
        }
    }
        
    public sealed unsafe partial class TColStd_HArray1OfBoolean : Standard_Transient, IBoolList {
        /// <summary>
        /// Wraps existing native instance
        /// </summary>
        /// <param name="nativeInstance">Native instance address - must be != null</param>
        public TColStd_HArray1OfBoolean(global::TColStd_HArray1OfBoolean* nativeInstance) : 
                base(((global::Standard_Transient*)((nint)nativeInstance + 20))) {
        }
        
        /// <summary>
        /// Same +20 layout and the same null handling as the string array's NativeInstance.
        /// </summary>
        public new global::TColStd_HArray1OfBoolean* NativeInstance {
            get {
                global::TColStd_HArray1OfBoolean* this_ptr_ = null;
                if(this._NativeInstance != null) {
                    this_ptr_ = ((global::TColStd_HArray1OfBoolean*)((nint)this._NativeInstance - 20));
                }
                
                return this_ptr_;
            }
        }
        
        /// <summary>
        /// Size and Length read the length at +8, the same layout as the string array.
        /// </summary>
        public int Size() {
            global::TColStd_HArray1OfBoolean* this_ptr_ = null;
            if(this._NativeInstance != null) {
                this_ptr_ = ((global::TColStd_HArray1OfBoolean*)((nint)this._NativeInstance - 20));
            }
            
            var __ret = *(int*)((nint)this_ptr_ + 8);
            GC.KeepAlive(this);
            return __ret;
        }
        
        public int Length() {
            global::TColStd_HArray1OfBoolean* this_ptr_ = null;
            if(this._NativeInstance != null) {
                this_ptr_ = ((global::TColStd_HArray1OfBoolean*)((nint)this._NativeInstance - 20));
            }
            
            var __ret = *(int*)((nint)this_ptr_ + 8);
            GC.KeepAlive(this);
            return __ret;
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsEmpty() {
            global::TColStd_HArray1OfBoolean* this_ptr_ = null;
            if(this._NativeInstance != null) {
                this_ptr_ = ((global::TColStd_HArray1OfBoolean*)((nint)this._NativeInstance - 20));
            }
            
            var __ret = *(int*)((nint)this_ptr_ + 8) == 0;
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// The lower bound at +4; it can be changed by UpdateLowerBound and Resize.
        /// </summary>
        public int Lower() {
            global::TColStd_HArray1OfBoolean* this_ptr_ = null;
            if(this._NativeInstance != null) {
                this_ptr_ = ((global::TColStd_HArray1OfBoolean*)((nint)this._NativeInstance - 20));
            }
            
            var __ret = *(int*)((nint)this_ptr_ + 4);
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// lower + length - 1. Example: lower 0 with length 3 gives 2; an empty array gives Upper =
        /// Lower - 1.
        /// </summary>
        public int Upper() {
            global::TColStd_HArray1OfBoolean* this_ptr_ = null;
            if(this._NativeInstance != null) {
                this_ptr_ = ((global::TColStd_HArray1OfBoolean*)((nint)this._NativeInstance - 20));
            }
            
            var __ret = *(int*)((nint)this_ptr_ + 4) + *(int*)((nint)this_ptr_ + 8) - 1;
            GC.KeepAlive(this);
            return __ret;
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public bool Value(int theIndex) {
            global::TColStd_HArray1OfBoolean* this_ptr_ = null;
            if(this._NativeInstance != null) {
                this_ptr_ = ((global::TColStd_HArray1OfBoolean*)((nint)this._NativeInstance - 20));
            }
            
            // theIndex is taken against the array's own bounds by the native function; the byte
            // behind the returned pointer is true when nonzero.
            var __ret = *(byte*)Module1.BooleanArrayValue((NativeBooleanArray*)this_ptr_, theIndex) != 0;
            GC.KeepAlive(this);
            return __ret;
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public bool ChangeValue(int theIndex) {
            global::TColStd_HArray1OfBoolean* this_ptr_ = null;
            if(this._NativeInstance != null) {
                this_ptr_ = ((global::TColStd_HArray1OfBoolean*)((nint)this._NativeInstance - 20));
            }
            
            // Reads through the mutable-access function and returns the current value as a plain
            // bool.
            var __ret = *(byte*)Module1.BooleanArrayChangeValue((NativeBooleanArray*)this_ptr_, theIndex) != 0;
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// Moves both bounds, because the length stays fixed: lower 1 with length 4 followed by
        /// UpdateLowerBound(3) gives Upper 6.
        /// </summary>
        public void UpdateLowerBound(int theLower) {
            global::TColStd_HArray1OfBoolean* this_ptr_ = null;
            if(this._NativeInstance != null) {
                this_ptr_ = ((global::TColStd_HArray1OfBoolean*)((nint)this._NativeInstance - 20));
            }
            
            *(int*)((nint)this_ptr_ + 4) = theLower;
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Sets lower to theUpper - length + 1, so that Upper becomes theUpper.
        /// </summary>
        public void UpdateUpperBound(int theUpper) {
            global::TColStd_HArray1OfBoolean* this_ptr_ = null;
            if(this._NativeInstance != null) {
                this_ptr_ = ((global::TColStd_HArray1OfBoolean*)((nint)this._NativeInstance - 20));
            }
            
            *(int*)((nint)this_ptr_ + 4) = (theUpper - *(int*)((nint)this_ptr_ + 8) + 1);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// The native function does the resize; theToCopyData goes across as one byte.
        /// </summary>
        public void Resize(
                int theLower, 
                int theUpper, 
                [MarshalAs(UnmanagedType.U1)]
                bool theToCopyData) {
            global::TColStd_HArray1OfBoolean* this_ptr_ = null;
            if(this._NativeInstance != null) {
                this_ptr_ = ((global::TColStd_HArray1OfBoolean*)((nint)this._NativeInstance - 20));
            }
            
            Module1.BooleanArrayResize((NativeBooleanArray*)this_ptr_, theLower, theUpper, theToCopyData);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// The flag byte at +16; any nonzero value gives true.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDeletable() {
            global::TColStd_HArray1OfBoolean* this_ptr_ = null;
            if(this._NativeInstance != null) {
                this_ptr_ = ((global::TColStd_HArray1OfBoolean*)((nint)this._NativeInstance - 20));
            }
            
            var __ret = *(byte*)((nint)this_ptr_ + 16);
            GC.KeepAlive(this);
            return (__ret != 0);
        }
        
        /// <summary>
        /// Expects the address of the native array; the constructor applies the +20 offset.
        /// </summary>
        public static TColStd_HArray1OfBoolean CreateDowncasted(global::TColStd_HArray1OfBoolean* instance) {
            return new TColStd_HArray1OfBoolean(instance);
        }

        /// <summary>
        /// Captures Lower and Upper once, so the walk covers the range as it stood at this call.
        /// </summary>
        public IEnumerator<bool> GetEnumerator() {
            return new BoolEnumerator(this, this.Lower(), this.Upper());
        }

        public IEnumerator GetEnumerator2() {
            return new BoolEnumerator(this, this.Lower(), this.Upper());
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return this.GetEnumerator2();
        }
    }
        
    public sealed unsafe partial class TColStd_HArray1OfByte : Standard_Transient, IByteSequence {
        /// <summary>
        /// Wraps existing native instance
        /// </summary>
        /// <param name="nativeInstance">Native instance address - must be != null</param>
        public TColStd_HArray1OfByte(global::TColStd_HArray1OfByte* nativeInstance) : 
                base(((global::Standard_Transient*)((nint)nativeInstance + 20))) {
        }
        
        /// <summary>
        /// Reverses the +20 base offset and maps a released wrapper to null.
        /// </summary>
        public new global::TColStd_HArray1OfByte* NativeInstance {
            get {
                global::TColStd_HArray1OfByte* this_ptr_ = null;
                if(this._NativeInstance != null) {
                    this_ptr_ = ((global::TColStd_HArray1OfByte*)((nint)this._NativeInstance - 20));
                }
                
                return this_ptr_;
            }
        }
        
        /// <summary>
        /// Length at +8, the same layout as the other two arrays.
        /// </summary>
        public int Size() {
            global::TColStd_HArray1OfByte* this_ptr_ = null;
            if(this._NativeInstance != null) {
                this_ptr_ = ((global::TColStd_HArray1OfByte*)((nint)this._NativeInstance - 20));
            }
            
            var __ret = *(int*)((nint)this_ptr_ + 8);
            GC.KeepAlive(this);
            return __ret;
        }
        
        public int Length() {
            global::TColStd_HArray1OfByte* this_ptr_ = null;
            if(this._NativeInstance != null) {
                this_ptr_ = ((global::TColStd_HArray1OfByte*)((nint)this._NativeInstance - 20));
            }
            
            var __ret = *(int*)((nint)this_ptr_ + 8);
            GC.KeepAlive(this);
            return __ret;
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsEmpty() {
            global::TColStd_HArray1OfByte* this_ptr_ = null;
            if(this._NativeInstance != null) {
                this_ptr_ = ((global::TColStd_HArray1OfByte*)((nint)this._NativeInstance - 20));
            }
            
            var __ret = *(int*)((nint)this_ptr_ + 8) == 0;
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// Lower bound stored at +4.
        /// </summary>
        public int Lower() {
            global::TColStd_HArray1OfByte* this_ptr_ = null;
            if(this._NativeInstance != null) {
                this_ptr_ = ((global::TColStd_HArray1OfByte*)((nint)this._NativeInstance - 20));
            }
            
            var __ret = *(int*)((nint)this_ptr_ + 4);
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// lower + length - 1. Example: lower 1 with length 10 gives 10.
        /// </summary>
        public int Upper() {
            global::TColStd_HArray1OfByte* this_ptr_ = null;
            if(this._NativeInstance != null) {
                this_ptr_ = ((global::TColStd_HArray1OfByte*)((nint)this._NativeInstance - 20));
            }
            
            var __ret = *(int*)((nint)this_ptr_ + 4) + *(int*)((nint)this_ptr_ + 8) - 1;
            GC.KeepAlive(this);
            return __ret;
        }
        
        public byte Value(int theIndex) {
            global::TColStd_HArray1OfByte* this_ptr_ = null;
            if(this._NativeInstance != null) {
                this_ptr_ = ((global::TColStd_HArray1OfByte*)((nint)this._NativeInstance - 20));
            }
            
            // Reads the byte through the pointer the native function returns for theIndex in the
            // array's own bounds.
            var __ret = *Module1.ByteArrayValue((NativeByteArray*)this_ptr_, theIndex);
            GC.KeepAlive(this);
            return __ret;
        }
        
        public byte ChangeValue(int theIndex) {
            global::TColStd_HArray1OfByte* this_ptr_ = null;
            if(this._NativeInstance != null) {
                this_ptr_ = ((global::TColStd_HArray1OfByte*)((nint)this._NativeInstance - 20));
            }
            
            // Gets the byte through the mutable-access function and returns its value.
            var __ret = *Module1.ByteArrayChangeValue((NativeByteArray*)this_ptr_, theIndex);
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// Only the lower bound is written, so with a fixed length Upper shifts by the same amount.
        /// </summary>
        public void UpdateLowerBound(int theLower) {
            global::TColStd_HArray1OfByte* this_ptr_ = null;
            if(this._NativeInstance != null) {
                this_ptr_ = ((global::TColStd_HArray1OfByte*)((nint)this._NativeInstance - 20));
            }
            
            *(int*)((nint)this_ptr_ + 4) = theLower;
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Stores theUpper - length + 1 as the lower bound, so that Upper equals theUpper
        /// afterwards.
        /// </summary>
        public void UpdateUpperBound(int theUpper) {
            global::TColStd_HArray1OfByte* this_ptr_ = null;
            if(this._NativeInstance != null) {
                this_ptr_ = ((global::TColStd_HArray1OfByte*)((nint)this._NativeInstance - 20));
            }
            
            *(int*)((nint)this_ptr_ + 4) = (theUpper - *(int*)((nint)this_ptr_ + 8) + 1);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Passes the bounds and the copy flag to the native resize; later reads of Lower, Upper
        /// and Size pick up the result.
        /// </summary>
        public void Resize(
                int theLower, 
                int theUpper, 
                [MarshalAs(UnmanagedType.U1)]
                bool theToCopyData) {
            global::TColStd_HArray1OfByte* this_ptr_ = null;
            if(this._NativeInstance != null) {
                this_ptr_ = ((global::TColStd_HArray1OfByte*)((nint)this._NativeInstance - 20));
            }
            
            Module1.ByteArrayResize((NativeByteArray*)this_ptr_, theLower, theUpper, theToCopyData);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// The flag byte at +16, true when nonzero.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDeletable() {
            global::TColStd_HArray1OfByte* this_ptr_ = null;
            if(this._NativeInstance != null) {
                this_ptr_ = ((global::TColStd_HArray1OfByte*)((nint)this._NativeInstance - 20));
            }
            
            var __ret = *(byte*)((nint)this_ptr_ + 16);
            GC.KeepAlive(this);
            return (__ret != 0);
        }
        
        /// <summary>
        /// Wraps the native array address given; the constructor applies the +20 offset.
        /// </summary>
        public static TColStd_HArray1OfByte CreateDowncasted(global::TColStd_HArray1OfByte* instance) {
            return new TColStd_HArray1OfByte(instance);
        }

        /// <summary>
        /// Lower and Upper are read once, so the enumerator covers the inclusive range as it stood
        /// at this call.
        /// </summary>
        public IEnumerator<byte> GetEnumerator() {
            return new ByteEnumerator(this, this.Lower(), this.Upper());
        }

        /// <summary>
        /// Same range as the generic enumerator; the explicit IEnumerable implementation routes
        /// here.
        /// </summary>
        public IEnumerator GetEnumerator2() {
            return new ByteEnumerator(this, this.Lower(), this.Upper());
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return this.GetEnumerator2();
        }
    }
}
