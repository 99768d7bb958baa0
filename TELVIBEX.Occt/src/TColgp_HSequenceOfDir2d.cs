/*
 * Wraps a native sequence of Dir2d values for managed code. The stored pointer addresses the
 * Standard_Transient part 28 bytes into the object, and each member subtracts 28 to reach the
 * start, where the sequence lies. The element count is an int at offset 24 and indices run from 1
 * to that count. Size, Length, Upper and IsEmpty are inline reads, while Value, Append, Reverse,
 * Exchange and Split call Module1 routines. Enumeration uses the Lower and Upper range, and the
 * nested Iterator judges More and equality by the int at its offset 0.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Wrapper class for handle type TColgp_HSequenceOfDir2d
    /// </summary>
    public unsafe sealed class TColgp_HSequenceOfDir2d : Standard_Transient, IDir2dList
    {
        /// <summary>
        /// Item theIndex (1-based), found by walking the sequence nodes from the first one. No
        /// range check is made.
        /// </summary>
        public unsafe Dir2d Value(int theIndex)
        {
            // Looks the item up from the object's start, since the sequence itself begins at
            // offset 0.
            byte* __item = Module1.NCollection_Sequence_Value(NativeInstance, theIndex);
            // Copies the element out into a Dir2d value, so the result no longer depends on the
            // native node it came from.
            Dir2d __ret = *(Dir2d*)__item;
            GC.KeepAlive(this);
            return __ret;
        }

        
        /// <summary>
        /// Shifts the pointer 28 bytes to the Standard_Transient part before handing it to the base
        /// class. Every member undoes this with the same constant.
        /// </summary>
        public TColgp_HSequenceOfDir2d(global::TColgp_HSequenceOfDir2d* nativeInstance) : base((global::Standard_Transient*) ((global::System.IntPtr) nativeInstance + 28))
        {
        }
        
        public new global::TColgp_HSequenceOfDir2d* NativeInstance
        {
            // Subtracts the 28 bytes to return the object's start, and keeps a null stored pointer
            // null.
            get => (global::TColgp_HSequenceOfDir2d*) ((global::Standard_Transient*) _NativeInstance == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _NativeInstance) - 28);
        }
        
        /// <summary>
        /// C++: void TColgp_HSequenceOfDir2d::Append(const TColgp_SequenceOfDir2d& theSequence)
        /// </summary>
        public void Append(TColgp_SequenceOfDir2d theSequence)
        {
            global::Standard_Transient* _this = (global::Standard_Transient*) _NativeInstance;
            // A null theSequence throws NullReferenceException here, before Module1.acvc is
            // reached.
            global::NativeDir2dSequence* theSequence_native = (global::NativeDir2dSequence*)theSequence.NativeInstance;
            // This sequence's start is passed first and theSequence second.
            global::Module1.acvc((global::NativeDir2dSequence*) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 28), theSequence_native);
            GC.KeepAlive(this);
        }

        /// <returns>C++: inline Standard_Integer TColgp_HSequenceOfDir2d::Size() const</returns>
        public int Size()
        {
            global::Standard_Transient* _this = (global::Standard_Transient*) _NativeInstance;
            // Count at offset 24, 4 bytes before the stored pointer (-28 + 24). Length and Upper
            // read the same field.
            int __retval = *(int*) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 28 + 24);
            GC.KeepAlive(this);
            return __retval;
        }

        /// <returns>C++: inline Standard_Integer TColgp_HSequenceOfDir2d::Length() const</returns>
        public int Length()
        {
            global::Standard_Transient* _this = (global::Standard_Transient*) _NativeInstance;
            // Identical to Size: the same count field at offset 24.
            int __retval = *(int*) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 28 + 24);
            GC.KeepAlive(this);
            return __retval;
        }

        /// <returns>C++: inline Standard_Integer TColgp_HSequenceOfDir2d::Lower() const</returns>
        public int Lower()
        {
            // Fixed first index of 1; no native memory is read.
            int __retval = 1;
            GC.KeepAlive(this);
            return __retval;
        }

        /// <returns>C++: inline Standard_Integer TColgp_HSequenceOfDir2d::Upper() const</returns>
        public int Upper()
        {
            global::Standard_Transient* _this = (global::Standard_Transient*) _NativeInstance;
            // Because indices start at 1, the last index is the count itself. For example, 3 items
            // give indices 1..3, and an empty sequence gives 0.
            int __retval = *(int*) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 28 + 24);
            GC.KeepAlive(this);
            return __retval;
        }

        /// <returns>C++: inline Standard_Boolean TColgp_HSequenceOfDir2d::IsEmpty() const</returns>
        [return: MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public bool IsEmpty()
        {
            global::Standard_Transient* _this = (global::Standard_Transient*) _NativeInstance;
            // True only when the count at offset 24 is zero.
            bool __retval = *(int*) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 28 + 24) == 0;
            GC.KeepAlive(this);
            return (byte)(__retval ? 1 : 0) != 0;
        }

        /// <summary>C++: void TColgp_HSequenceOfDir2d::Reverse()</summary>
        public void Reverse()
        {
            global::Standard_Transient* _this = (global::Standard_Transient*) _NativeInstance;
            // Module1.aivi gets the object's start as an NCollection_BaseSequence, the same
            // routine the Dir wrapper calls.
            global::Module1.aivi((global::NCollection_BaseSequence*) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 28));
            GC.KeepAlive(this);
        }

        /// <summary>C++: void TColgp_HSequenceOfDir2d::Exchange(Standard_Integer I, Standard_Integer J)</summary>
        public void Exchange(int I, int J)
        {
            global::Standard_Transient* _this = (global::Standard_Transient*) _NativeInstance;
            global::Module1.aivj((global::NCollection_BaseSequence*) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 28), I, J);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// C++: void TColgp_HSequenceOfDir2d::Split(Standard_Integer theIndex, TColgp_HSequenceOfDir2d& theSeq)
        /// </summary>
        public void Split(int theIndex, TColgp_HSequenceOfDir2d theSeq)
        {
            global::TColgp_HSequenceOfDir2d* theSeq_native;
            global::Standard_Transient* _this = (global::Standard_Transient*) _NativeInstance;
            // A null theSeq throws NullReferenceException on this field read, before either native
            // call.
            global::Standard_Transient* _this1 = (global::Standard_Transient*) theSeq._NativeInstance;
            // theSeq's object start is found with the same 28-byte step.
            theSeq_native = (global::TColgp_HSequenceOfDir2d*) ((global::Standard_Transient*) _this1 == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this1) - 28);
            // Module1.adho runs first, with theSeq and the address 4 bytes into this sequence
            // passed as a NativeSequenceNode pointer.
            global::Module1.adho((global::NativeDir2dSequence*) theSeq_native, (global::opencascade.NativeSequenceNode*) ((global::System.IntPtr) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 28) + 4));
            // Module1.aivn then gets this sequence, theIndex and theSeq, the last as an
            // NCollection_BaseSequence.
            global::Module1.aivn((global::NCollection_BaseSequence*) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 28), theIndex, (global::NCollection_BaseSequence*) theSeq_native);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Creates a wrapper for the given native TColgp_HSequenceOfDir2d
        /// </summary>
        public static TColgp_HSequenceOfDir2d CreateDowncasted(global::TColgp_HSequenceOfDir2d* instance)
        {
            // Applies the constructor's 28-byte shift; instance is not checked.
            return new TColgp_HSequenceOfDir2d(instance);
        }
        
        public System.Collections.Generic.IEnumerator<Dir2d> GetEnumerator()
        {
            // The range is fixed when the enumerator is made: Lower() gives 1 and Upper() the
            // current count, so an empty sequence gives 1..0.
            return new Dir2dEnumerator(this, Lower(), Upper());
        }

        public System.Collections.IEnumerator GetEnumerator2()
        {
            // Same range as the generic form. The explicit non-generic IEnumerable.GetEnumerator
            // calls this.
            return new Dir2dEnumerator(this, Lower(), Upper());
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return this.GetEnumerator2(); }

        /// <summary>Iterator for TColgp_HSequenceOfDir2d</summary>
        public unsafe sealed class Iterator : NativeSequenceIteratorBase8
        {
            
            /// <summary>
            /// Passes takeOwnership as false, recasting the pointer to the base's
            /// NativeSequence2.Iterator type.
            /// </summary>
            public Iterator(global::NativeDir2dSequence.Iterator* nativeInstance) : base((global::NativeSequence2.Iterator*)nativeInstance, false)
            {
            }

            /// <summary>
            /// Forwards takeOwnership to NativeSequenceIteratorBase8 unchanged.
            /// </summary>
            public Iterator(global::NativeDir2dSequence.Iterator* nativeInstance, bool takeOwnership) : base((global::NativeSequence2.Iterator*)nativeInstance, takeOwnership)
            {
            }
            
            public new global::NativeDir2dSequence.Iterator* NativeInstance
            {
                get => (global::NativeDir2dSequence.Iterator*) _NativeInstance;
            }

            /// <returns>C++: inline Standard_Boolean TColgp_HSequenceOfDir2d::Iterator::More() const</returns>
            [return: MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
            public bool More()
            {
                global::NativeDir2dSequence.Iterator* _this = (global::NativeDir2dSequence.Iterator*) _NativeInstance;
                int __retval;
                // Reads the int at offset 0 of the native iterator: zero gives false, and any
                // nonzero value gives true.
                if (*(int*) ((global::NativeDir2dSequence.Iterator*) _this == null ? 0 : (global::System.IntPtr) ((global::NativeDir2dSequence.Iterator*) _this) + 0) == 0)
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

            /// <returns>C++: inline Standard_Boolean TColgp_HSequenceOfDir2d::Iterator::IsEqual(const TColgp_HSequenceOfDir2d::Iterator& theOther) const</returns>
            [return: MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
            public bool IsEqual(TColgp_HSequenceOfDir2d.Iterator theOther)
            {
                global::NativeDir2dSequence.Iterator* _this = (global::NativeDir2dSequence.Iterator*) _NativeInstance;
                global::NativeDir2dSequence.Iterator* _other = (global::NativeDir2dSequence.Iterator*) theOther._NativeInstance;
                // Equality of the int at offset 0 of both iterators. A null theOther throws
                // NullReferenceException when its field is read.
                bool __retval = *(int*) ((global::NativeDir2dSequence.Iterator*) _this == null ? 0 : (global::System.IntPtr) ((global::NativeDir2dSequence.Iterator*) _this) + 0) == *(int*) ((global::NativeDir2dSequence.Iterator*) _other == null ? 0 : (global::System.IntPtr) ((global::NativeDir2dSequence.Iterator*) _other) + 0);
                GC.KeepAlive(this);
                return (byte)(__retval ? 1 : 0) != 0;
            }

            [return: MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
            public override bool Equals(object obj)
            {
                // The same instance is equal without reading native memory.
                if (object.ReferenceEquals(this, obj))
                {
                    return true;
                }

                // Null never compares equal.
                if (object.ReferenceEquals(null, obj))
                {
                    GC.KeepAlive(this);
                    return false;
                }

                Type type = this.GetType();
                Type type1 = obj.GetType();
                // Because Iterator is sealed, IsSubclassOf never holds for it, so only an exact
                // type match reaches the comparison.
                if (!type1.Equals(type))
                {
                    if (!type1.IsSubclassOf(type))
                    {
                        GC.KeepAlive(this);
                        return false;
                    }
                }

                // This cast is safe after the type checks above.
                TColgp_HSequenceOfDir2d.Iterator i = (TColgp_HSequenceOfDir2d.Iterator) obj;
                global::NativeDir2dSequence.Iterator* _this = (global::NativeDir2dSequence.Iterator*) _NativeInstance;
                global::NativeDir2dSequence.Iterator* _other = (global::NativeDir2dSequence.Iterator*) i._NativeInstance;
                // Same test as IsEqual: the int at offset 0 of each native iterator.
                bool __retval = *(int*) ((global::NativeDir2dSequence.Iterator*) _this == null ? 0 : (global::System.IntPtr) ((global::NativeDir2dSequence.Iterator*) _this) + 0) == *(int*) ((global::NativeDir2dSequence.Iterator*) _other == null ? 0 : (global::System.IntPtr) ((global::NativeDir2dSequence.Iterator*) _other) + 0);
                GC.KeepAlive(this);
                return (byte)(__retval ? 1 : 0) != 0;
            }
        }
    }
}
