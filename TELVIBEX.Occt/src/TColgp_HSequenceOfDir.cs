/*
 * Wraps a native sequence of Dir values for managed code. The stored pointer addresses the
 * Standard_Transient part 28 bytes into the native object, so members step back 28 bytes to the
 * object's start, where the sequence itself lies. The element count is an int at offset 24, and
 * indices run from 1 to that count. Counts and bounds are read inline, while Value, Append,
 * Reverse, Exchange and Split pass the recovered pointer to Module1 routines. The enumerators take
 * their range from Lower and Upper, and the nested Iterator tests and compares native iterators by
 * the int at their offset 0.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Wrapper class for handle type TColgp_HSequenceOfDir
    /// </summary>
    public unsafe sealed class TColgp_HSequenceOfDir : Standard_Transient, IDirList
    {
        /// <summary>
        /// Item theIndex (1-based), found by walking the sequence nodes from the first one. No
        /// range check is made.
        /// </summary>
        public unsafe Dir Value(int theIndex)
        {
            // Passes the object's start rather than the stored base pointer, since the sequence
            // lies at offset 0.
            byte* __item = Module1.NCollection_Sequence_Value(NativeInstance, theIndex);
            // Copies the element into a managed Dir value, so later changes to the sequence do not
            // alter what was returned.
            Dir __ret = *(Dir*)__item;
            GC.KeepAlive(this);
            return __ret;
        }

        
        /// <summary>
        /// The base class receives the address 28 bytes in, where the Standard_Transient part is.
        /// All members subtract the same 28, so the two offsets must change together.
        /// </summary>
        public TColgp_HSequenceOfDir(global::TColgp_HSequenceOfDir* nativeInstance) : base((global::Standard_Transient*) ((global::System.IntPtr) nativeInstance + 28))
        {
        }
        
        public new global::TColgp_HSequenceOfDir* NativeInstance
        {
            // Undoes the 28-byte shift and leaves a null stored pointer as null.
            get => (global::TColgp_HSequenceOfDir*) ((global::Standard_Transient*) _NativeInstance == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _NativeInstance) - 28);
        }
        
        /// <summary>
        /// C++: void TColgp_HSequenceOfDir::Append(const TColgp_SequenceOfDir& theSequence)
        /// </summary>
        public void Append(TColgp_SequenceOfDir theSequence)
        {
            global::Standard_Transient* _this = (global::Standard_Transient*) _NativeInstance;
            // Reads theSequence.NativeInstance, so a null theSequence throws
            // NullReferenceException before any native call.
            global::NativeDirSequence* theSequence_native = (global::NativeDirSequence*)theSequence.NativeInstance;
            // Module1.acvs gets this sequence's start first and theSequence second.
            global::Module1.acvs((global::NativeDirSequence*) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 28), theSequence_native);
            GC.KeepAlive(this);
        }

        /// <returns>C++: inline Standard_Integer TColgp_HSequenceOfDir::Size() const</returns>
        public int Size()
        {
            global::Standard_Transient* _this = (global::Standard_Transient*) _NativeInstance;
            // The element count, an int at offset 24. Size, Length and Upper all read this same
            // field.
            int __retval = *(int*) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 28 + 24);
            GC.KeepAlive(this);
            return __retval;
        }

        /// <returns>C++: inline Standard_Integer TColgp_HSequenceOfDir::Length() const</returns>
        public int Length()
        {
            global::Standard_Transient* _this = (global::Standard_Transient*) _NativeInstance;
            int __retval = *(int*) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 28 + 24);
            GC.KeepAlive(this);
            return __retval;
        }

        /// <returns>C++: inline Standard_Integer TColgp_HSequenceOfDir::Lower() const</returns>
        public int Lower()
        {
            // Indices always start at 1, so this is a constant and no native memory is read.
            int __retval = 1;
            GC.KeepAlive(this);
            return __retval;
        }

        /// <returns>C++: inline Standard_Integer TColgp_HSequenceOfDir::Upper() const</returns>
        public int Upper()
        {
            global::Standard_Transient* _this = (global::Standard_Transient*) _NativeInstance;
            // With Lower fixed at 1, the last index equals the count. An empty sequence therefore
            // gives Upper 0, one below Lower.
            int __retval = *(int*) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 28 + 24);
            GC.KeepAlive(this);
            return __retval;
        }

        /// <returns>C++: inline Standard_Boolean TColgp_HSequenceOfDir::IsEmpty() const</returns>
        [return: MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public bool IsEmpty()
        {
            global::Standard_Transient* _this = (global::Standard_Transient*) _NativeInstance;
            // Empty exactly when the count at offset 24 is zero.
            bool __retval = *(int*) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 28 + 24) == 0;
            GC.KeepAlive(this);
            return (byte)(__retval ? 1 : 0) != 0;
        }

        /// <summary>C++: void TColgp_HSequenceOfDir::Reverse()</summary>
        public void Reverse()
        {
            global::Standard_Transient* _this = (global::Standard_Transient*) _NativeInstance;
            // Hands the object's start to Module1.aivi as an NCollection_BaseSequence. The Dir2d
            // wrapper calls the same routine.
            global::Module1.aivi((global::NCollection_BaseSequence*) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 28));
            GC.KeepAlive(this);
        }

        /// <summary>C++: void TColgp_HSequenceOfDir::Exchange(Standard_Integer I, Standard_Integer J)</summary>
        public void Exchange(int I, int J)
        {
            global::Standard_Transient* _this = (global::Standard_Transient*) _NativeInstance;
            global::Module1.aivj((global::NCollection_BaseSequence*) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 28), I, J);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// C++: void TColgp_HSequenceOfDir::Split(Standard_Integer theIndex, TColgp_HSequenceOfDir& theSeq)
        /// </summary>
        public void Split(int theIndex, TColgp_HSequenceOfDir theSeq)
        {
            global::TColgp_HSequenceOfDir* theSeq_native;
            global::Standard_Transient* _this = (global::Standard_Transient*) _NativeInstance;
            // Reading theSeq._NativeInstance throws NullReferenceException for a null theSeq
            // before either native call.
            global::Standard_Transient* _this1 = (global::Standard_Transient*) theSeq._NativeInstance;
            // theSeq is brought back to its object start with the same 28-byte step as this
            // sequence.
            theSeq_native = (global::TColgp_HSequenceOfDir*) ((global::Standard_Transient*) _this1 == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this1) - 28);
            // First call: Module1.adhu receives theSeq and the address 4 bytes into this sequence,
            // passed as a NativeSequenceNode pointer.
            global::Module1.adhu((global::NativeDirSequence*) theSeq_native, (global::opencascade.NativeSequenceNode*) ((global::System.IntPtr) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 28) + 4));
            // Second call: Module1.aivn receives this sequence, theIndex and theSeq, both
            // sequences as NCollection_BaseSequence pointers. The two calls run in this order.
            global::Module1.aivn((global::NCollection_BaseSequence*) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 28), theIndex, (global::NCollection_BaseSequence*) theSeq_native);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Creates a wrapper for the given native TColgp_HSequenceOfDir
        /// </summary>
        public static TColgp_HSequenceOfDir CreateDowncasted(global::TColgp_HSequenceOfDir* instance)
        {
            // Goes through the constructor, so the same 28-byte shift is applied, with no type
            // check on instance.
            return new TColgp_HSequenceOfDir(instance);
        }
        
        public System.Collections.Generic.IEnumerator<Dir> GetEnumerator()
        {
            // Lower() and Upper() are evaluated here, so the enumerator gets the range 1..count as
            // it stands at creation; an empty sequence yields 1..0.
            return new DirEnumerator(this, Lower(), Upper());
        }

        public System.Collections.IEnumerator GetEnumerator2()
        {
            // The non-generic form, with the same range. The explicit IEnumerable.GetEnumerator
            // below forwards to it.
            return new DirEnumerator(this, Lower(), Upper());
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return this.GetEnumerator2(); }

        /// <summary>Iterator for TColgp_HSequenceOfDir</summary>
        public unsafe sealed class Iterator : NativeSequenceOfDirIteratorBase
        {
            
            /// <summary>
            /// The one-argument form passes takeOwnership as false. The pointer is recast to the
            /// base's iterator type.
            /// </summary>
            public Iterator(global::NativeDirSequence.Iterator* nativeInstance) : base((global::NativeSequenceOfDir.Iterator*)nativeInstance, false)
            {
            }

            /// <summary>
            /// takeOwnership goes to the base unchanged.
            /// </summary>
            public Iterator(global::NativeDirSequence.Iterator* nativeInstance, bool takeOwnership) : base((global::NativeSequenceOfDir.Iterator*)nativeInstance, takeOwnership)
            {
            }
            
            public new global::NativeDirSequence.Iterator* NativeInstance
            {
                get => (global::NativeDirSequence.Iterator*) _NativeInstance;
            }

            /// <returns>C++: inline Standard_Boolean TColgp_HSequenceOfDir::Iterator::More() const</returns>
            [return: MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
            public bool More()
            {
                global::NativeDirSequence.Iterator* _this = (global::NativeDirSequence.Iterator*) _NativeInstance;
                int __retval;
                // The int at the iterator's offset 0 decides the result: zero means no more items,
                // and any other value means more.
                if (*(int*) ((global::NativeDirSequence.Iterator*) _this == null ? 0 : (global::System.IntPtr) ((global::NativeDirSequence.Iterator*) _this) + 0) == 0)
                {
                    __retval = 0;
                }
                else
                {
                    __retval = 1;
                }

                GC.KeepAlive(this);
                return (byte)__retval != 0;
            }

            /// <returns>C++: inline Standard_Boolean TColgp_HSequenceOfDir::Iterator::IsEqual(const TColgp_HSequenceOfDir::Iterator& theOther) const</returns>
            [return: MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
            public bool IsEqual(TColgp_HSequenceOfDir.Iterator theOther)
            {
                global::NativeDirSequence.Iterator* _this = (global::NativeDirSequence.Iterator*) _NativeInstance;
                global::NativeDirSequence.Iterator* _other = (global::NativeDirSequence.Iterator*) theOther._NativeInstance;
                // Two iterators are equal when the int at offset 0 matches in both. A null
                // theOther throws NullReferenceException at the field read.
                bool __retval = *(int*) ((global::NativeDirSequence.Iterator*) _this == null ? 0 : (global::System.IntPtr) ((global::NativeDirSequence.Iterator*) _this) + 0) == *(int*) ((global::NativeDirSequence.Iterator*) _other == null ? 0 : (global::System.IntPtr) ((global::NativeDirSequence.Iterator*) _other) + 0);
                GC.KeepAlive(this);
                return (byte)(__retval ? 1 : 0) != 0;
            }

            [return: MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
            public override bool Equals(object obj)
            {
                // The same instance is equal without any native memory being read.
                if (object.ReferenceEquals(this, obj))
                {
                    return true;
                }

                // A null argument is never equal.
                if (object.ReferenceEquals(null, obj))
                {
                    GC.KeepAlive(this);
                    return false;
                }

                Type type = this.GetType();
                Type type1 = obj.GetType();
                // Iterator is sealed, so no type is a subclass of it, and only an exact type match
                // passes these checks.
                if (!type1.Equals(type))
                {
                    if (!type1.IsSubclassOf(type))
                    {
                        GC.KeepAlive(this);
                        return false;
                    }
                }

                // The cast cannot fail here because the type check above has passed.
                TColgp_HSequenceOfDir.Iterator i = (TColgp_HSequenceOfDir.Iterator) obj;
                global::NativeDirSequence.Iterator* _this = (global::NativeDirSequence.Iterator*) _NativeInstance;
                global::NativeDirSequence.Iterator* _other = (global::NativeDirSequence.Iterator*) i._NativeInstance;
                // The same test as IsEqual: the int at offset 0 of both native iterators.
                bool __retval = *(int*) ((global::NativeDirSequence.Iterator*) _this == null ? 0 : (global::System.IntPtr) ((global::NativeDirSequence.Iterator*) _this) + 0) == *(int*) ((global::NativeDirSequence.Iterator*) _other == null ? 0 : (global::System.IntPtr) ((global::NativeDirSequence.Iterator*) _other) + 0);
                GC.KeepAlive(this);
                return (byte)(__retval ? 1 : 0) != 0;
            }
        }
    }
}
