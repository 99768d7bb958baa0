/*
 * Wraps a native sequence of real-number sequences with 1-based indexing. Counts are read directly
 * from the native object's memory at byte offset 24, while edits such as Append, InsertBefore,
 * Split and SetValue go through Module1. Items come back as wrappers built by reference on native
 * storage. Enumeration walks indices 1 through the count. The nested Iterator compares positions
 * by the first int of its native object.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    
    public sealed unsafe class BRepOffsetAPI_SequenceOfSequenceOfReal : NativeCollectionBase4, ITColStdSequenceOfRealList
    {
        /// <summary>
        /// The sequence at theIndex (1-based), borrowed from the node that holds it.
        /// </summary>
        public global::TELVIBEX.Occt.TColStd_SequenceOfReal Value(int theIndex)
        {
            // A null from the native lookup yields null instead of a wrapper.
            byte* __item = Module1.NCollection_Sequence_Value(_NativeInstance, theIndex);
            GC.KeepAlive(this);
            return __item == null ? null : new global::TELVIBEX.Occt.TColStd_SequenceOfReal(ref *(NativeSequenceOfReal*)__item);
        }

        public BRepOffsetAPI_SequenceOfSequenceOfReal(global::NativeSequence3* nativeInstance) : 
                base(nativeInstance, false)
        {
        }
        
        public BRepOffsetAPI_SequenceOfSequenceOfReal(global::NativeSequence3* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) : 
                base(nativeInstance, deleteOnFinalize)
        {
        }
        
        public global::NativeSequence3* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }
        
        public int Size()
        {
            // The element count is an int stored 24 bytes into the native object. Size, Length,
            // Upper and IsEmpty all read this field, so they always agree.
            int _retval = *((int*)((nint) _NativeInstance + 24));
            GC.KeepAlive(this);
            return _retval;
        }
        
        public int Length()
        {
            int _retval = *((int*)((nint) _NativeInstance + 24));
            GC.KeepAlive(this);
            return _retval;
        }
        
        public int Lower()
        {
            GC.KeepAlive(this);
            // Indexing starts at 1, so with 3 items Lower is 1 and Upper is 3; when empty, Upper
            // is 0, below Lower.
            return 1;
        }
        
        public int Upper()
        {
            int _retval = *((int*)((nint) _NativeInstance + 24));
            GC.KeepAlive(this);
            return _retval;
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsEmpty()
        {
            bool _retval = *((int*)((nint) _NativeInstance + 24)) == 0;
            GC.KeepAlive(this);
            return _retval;
        }
        
        public void Reverse()
        {
            global::Module1.aivi(((global::NCollection_BaseSequence*)(_NativeInstance)));
            GC.KeepAlive(this);
        }
        
        public void Exchange(int I, int J)
        {
            global::Module1.aivj(((global::NCollection_BaseSequence*)(_NativeInstance)), I, J);
            GC.KeepAlive(this);
        }
        
        public void Append(global::TELVIBEX.Occt.TColStd_SequenceOfReal theItem)
        {
            global::Module1.rww(_NativeInstance, theItem.NativeInstance);
            GC.KeepAlive(this);
        }
        
        public void Prepend(global::TELVIBEX.Occt.TColStd_SequenceOfReal theItem)
        {
            global::Module1.rwv(_NativeInstance, theItem.NativeInstance);
            GC.KeepAlive(this);
        }
        
        public void InsertBefore(int theIndex, global::TELVIBEX.Occt.TColStd_SequenceOfReal theItem)
        {
            global::NativeDoublePtr* @_theItem_6_native = (global::NativeDoublePtr*)theItem.NativeInstance;
            // Shifts the index down by one. InsertBefore(1, x) passes 0, and InsertBefore(4, x) on
            // 3 items passes 3, the last slot.
            global::Module1.rwt(_NativeInstance, theIndex - 1, @_theItem_6_native);
            GC.KeepAlive(this);
        }
        
        public void InsertAfter(global::TELVIBEX.Occt.BRepOffsetAPI_SequenceOfSequenceOfReal.Iterator thePosition, global::TELVIBEX.Occt.TColStd_SequenceOfReal theItem)
        {
            global::Module1.rwt(_NativeInstance, thePosition.NativeInstance, theItem.NativeInstance);
            GC.KeepAlive(this);
        }
        
        public void Split(int theIndex, global::TELVIBEX.Occt.BRepOffsetAPI_SequenceOfSequenceOfReal theSeq)
        {
            global::NativeSequence3* @_theSeq_7_native = theSeq._NativeInstance;
            global::NativeSequence3* @___NativeInstance;
            ___NativeInstance = _NativeInstance;
            // Hands theSeq and the address 4 bytes into this native object to rxa, then calls aivn
            // with theIndex and both sequences.
            global::Module1.rxa(@_theSeq_7_native, ((global::opencascade.NativeSequenceNode*)((nint)___NativeInstance + 4)));
            global::Module1.aivn(((global::NCollection_BaseSequence*)(___NativeInstance)), theIndex, ((global::NCollection_BaseSequence*)(@_theSeq_7_native)));
            GC.KeepAlive(this);
        }
        
        public void SetValue(int theIndex, global::TELVIBEX.Occt.TColStd_SequenceOfReal theItem)
        {
            global::NativeDoublePtr* @_theItem_8_native = (global::NativeDoublePtr*)theItem.NativeInstance;
            // allb resolves theIndex in this sequence, and lqe receives that result along with the
            // new item's pointer cast to NativeDoublePtr.
            global::Module1.lqe(global::Module1.allb(_NativeInstance, theIndex), @_theItem_8_native);
            GC.KeepAlive(this);
        }
        
        public System.Collections.Generic.IEnumerator<global::TELVIBEX.Occt.TColStd_SequenceOfReal> GetEnumerator()
        {
            // The count is read once here and passed as a plain number, so the enumerator gets a
            // fixed range, for example 1 to 3 for three items.
            int _theUpper = *((int*)((nint) _NativeInstance + 24));
            GC.KeepAlive(this);
            GC.KeepAlive(this);
            return new global::TELVIBEX.Occt.RealSequenceEnumerator(this, 1, _theUpper);
        }
        
        public System.Collections.IEnumerator GetEnumerator2()
        {
            int _theUpper = *((int*)((nint) _NativeInstance + 24));
            GC.KeepAlive(this);
            GC.KeepAlive(this);
            return new global::TELVIBEX.Occt.RealSequenceEnumerator(this, 1, _theUpper);
        }
        
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            // The non-generic interface routes to GetEnumerator2, which builds the same enumerator
            // over the same range.
            return this.GetEnumerator2();
        }
        
        public sealed unsafe class Iterator : NativeCollectionIteratorBase2
        {
            public Iterator(global::NativeSequence3.Iterator* nativeInstance) : 
                    base(nativeInstance, false)
            {
            }
            
            public Iterator(global::NativeSequence3.Iterator* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) : 
                    base(nativeInstance, deleteOnFinalize)
            {
            }
            
            public global::NativeSequence3.Iterator* NativeInstance
            {
                get
                {
                    return _NativeInstance;
                }
            }
            
            [return: MarshalAs(UnmanagedType.U1)]
            public bool More()
            {
                int ___retval;
                // More is true exactly when the first int of the native iterator is nonzero.
                if (*((int*)(_NativeInstance)) == 0)
                {
                    ___retval = 0;
                }
                else
                {
                    ___retval = 1;
                }

                GC.KeepAlive(this);
                return ((byte)(___retval)) != 0;
            }
            
            [return: MarshalAs(UnmanagedType.U1)]
            public bool IsEqual(global::TELVIBEX.Occt.BRepOffsetAPI_SequenceOfSequenceOfReal.Iterator theOther)
            {
                // Two iterators match when their native objects hold the same first int.
                bool _retval = *((int*)(_NativeInstance)) == *((int*)(theOther._NativeInstance));
                GC.KeepAlive(this);
                return _retval;
            }
            
            [return: MarshalAs(UnmanagedType.U1)]
            public override bool Equals(object obj)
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
                
                System.Type type = this.GetType();
                System.Type other = obj.GetType();
                // Rejects objects of other types unless they derive from this one; since Iterator
                // is sealed, only Iterator instances pass.
                if (((type.Equals(other) == false) 
                            && (other.IsSubclassOf(type) == false)))
                {
                    GC.KeepAlive(this);
                    return false;
                }
                
                global::TELVIBEX.Occt.BRepOffsetAPI_SequenceOfSequenceOfReal.Iterator _theOther = ((global::TELVIBEX.Occt.BRepOffsetAPI_SequenceOfSequenceOfReal.Iterator)(obj));
                // Uses the same test as IsEqual, so separate wrappers whose native iterators share
                // that first int compare equal.
                bool __retval = *((int*)(_NativeInstance)) == *((int*)(_theOther._NativeInstance));
                GC.KeepAlive(this);
                return __retval;
            }
        }
    }
}
