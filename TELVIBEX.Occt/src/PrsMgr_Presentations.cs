using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    // From file: "NCollection_BaseSequence.hxx"
    // From file: "NCollection_Sequence.hxx"
    // From file: "PrsMgr_Presentations.hxx"
    public sealed class PrsMgr_Presentations : PresentationListBase, IEnumerable<PrsMgr_Presentation>
    {
        /// <summary>
        /// Item theIndex (1-based), found by walking the sequence nodes from the first one. No
        /// range check is made.
        /// Items are handles: the 4-byte object address is read and wrapped; a null handle gives null.
        /// </summary>
        public unsafe PrsMgr_Presentation Value(int theIndex)
        {
            byte* __item = Module1.NCollection_Sequence_Value(_NativeInstance, theIndex);
            var __object = (global::PrsMgr_Presentation*)*(uint*)__item;
            GC.KeepAlive(this);
            return PrsMgr_Presentation.CreateDowncasted(__object);
        }

        /// <summary>
        /// Wraps a native sequence of presentations. The element count is the int at offset 24, and
        /// positions run from 1 to that count.
        /// </summary>
        public unsafe PrsMgr_Presentations (global::NativePresentationListHandle* nativeInstance):base(nativeInstance, false)
        {
        }
        
        public unsafe global::NativePresentationListHandle* NativeInstance
        {
            get => (global::NativePresentationListHandle*) _NativeInstance;
        }

        // From file: "NCollection_BaseSequence.hxx"
        // From method:  Standard_Integer Size()
        public unsafe int Size()
        {
            // Size, Length and Upper all read the same count at offset 24.
            int __ret = (*(int*) ((nint) this._NativeInstance + 24));
            System.GC.KeepAlive(this);
            return __ret;
        }

        // From file: "NCollection_BaseSequence.hxx"
        // From method:  Standard_Integer Length()
        public unsafe int Length()
        {
            int __ret = (*(int*) ((nint) this._NativeInstance + 24));
            System.GC.KeepAlive(this);
            return __ret;
        }

        // From file: "NCollection_BaseSequence.hxx"
        // From method:  Standard_Integer Lower()
        public int Lower()
        {
            System.GC.KeepAlive(this);
            // Positions are 1-based. A sequence of 3 spans 1 to 3, while an empty one gives Lower
            // 1 above Upper 0.
            return 1;
        }

        // From file: "NCollection_BaseSequence.hxx"
        // From method:  Standard_Integer Upper()
        public unsafe int Upper()
        {
            int __ret = (*(int*) ((nint) this._NativeInstance + 24));
            System.GC.KeepAlive(this);
            return __ret;
        }

        // From file: "NCollection_BaseSequence.hxx"
        // From method:  Standard_Boolean IsEmpty()
        [return: System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool IsEmpty()
        {
            bool __ret = (*(int*) ((nint) this._NativeInstance + 24)) == 0;
            System.GC.KeepAlive(this);
            return __ret;
        }

        // From file: "NCollection_BaseSequence.hxx"
        // From method:  void Reverse()
        public unsafe void Reverse()
        {
            Module1.aivi((global::NCollection_BaseSequence*) _NativeInstance);
            System.GC.KeepAlive(this);
        }

        // From file: "NCollection_BaseSequence.hxx"
        // From method:  void Exchange(const Standard_Integer I, const Standard_Integer J)
        public unsafe void Exchange(int I, int J)
        {
            Module1.aivj((global::NCollection_BaseSequence*) _NativeInstance, I, J);
            System.GC.KeepAlive(this);
        }

        // From file: "NCollection_BaseSequence.hxx"
        // From method:  void Split(const Standard_Integer theIndex, NCollection_BaseSequence & theSeq)
        public unsafe void Split(int theIndex, PrsMgr_Presentations theSeq)
        {
            // theSeq is dereferenced first, so a null theSeq throws before any native call. The
            // next call receives theSeq together with this sequence's address plus 4.
            var __arg2 = (global::NativePresentationListHandle*) theSeq._NativeInstance;
            var __arg1 = (global::NativePresentationListHandle*) _NativeInstance;
            Module1.zhz(__arg2, (global::NativeSequenceNode*) ((nint) __arg1 + 4));
            Module1.aivn((global::NCollection_BaseSequence*) _NativeInstance, theIndex, (global::NCollection_BaseSequence*) __arg2);
            System.GC.KeepAlive(this);
        }

        // From file: "NCollection_BaseSequence.hxx"
        // From method:  NCollection_Sequence<PrsMgr_Presentation>::Iterator begin()
        public unsafe IEnumerator<PrsMgr_Presentation> GetEnumerator()
        {
            // The count is read once, here. The enumerator gets bounds 1 to size as they stood at
            // this moment, so later length changes do not move them.
            var size = (*(int*) ((nint) this._NativeInstance + 24));
            System.GC.KeepAlive(this);
            System.GC.KeepAlive(this);
                        return new PresentationEnumerator(this, (int) 1, (int) size);
        }

        // From file: "NCollection_BaseSequence.hxx"
        // From method:  NCollection_Sequence<PrsMgr_Presentation>::Iterator begin()
        public unsafe IEnumerator GetEnumerator2()
        {
            // Same bounds as GetEnumerator, for the non-generic interface.
            var size = (*(int*) ((nint) this._NativeInstance + 24));
            System.GC.KeepAlive(this);
            System.GC.KeepAlive(this);
                        return new PresentationEnumerator(this, (int) 1, (int) size);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator2();
        }

        // From file: "NCollection_BaseSequence.hxx"
        public sealed class Iterator : NativeIteratorBase2
        {
            public unsafe Iterator (global::NativePresentationListHandle.Iterator* nativeInstance):base(nativeInstance, false)
            {
            }
            
            public unsafe global::NativePresentationListHandle.Iterator* NativeInstance
            {
                get => (global::NativePresentationListHandle.Iterator*) _NativeInstance;
            }

            // From file: "NCollection_BaseSequence.hxx"
            // From method:  Standard_Boolean More()
            [return: System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.U1)]
            public unsafe bool More()
            {
                // The iterator's state is its first int. More is true while that int is nonzero.
                bool __ret = (*(int*) this._NativeInstance) != 0;
                System.GC.KeepAlive(this);
                return __ret;
            }

            // From file: "NCollection_BaseSequence.hxx"
            // From method:  Standard_Boolean IsEqual(const Iterator & theOther)
            [return: System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.U1)]
            public unsafe bool IsEqual(PrsMgr_Presentations.Iterator theOther)
            {
                // Compares only the first int of each iterator. A null theOther throws
                // NullReferenceException.
                bool __ret = (*(int*) this._NativeInstance) == (*(int*) theOther._NativeInstance);
                System.GC.KeepAlive(this);
                return __ret;
            }

            // From file: "NCollection_BaseSequence.hxx"
            // From method:  Standard_Boolean NCollection_BaseSequence.Iterator::operator ==(const Iterator & theOther)
            [return: System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.U1)]
            public override unsafe bool Equals(object obj)
            {
                PrsMgr_Presentations.Iterator __cast1;
                // The same object is equal to itself without any native memory being read.
                if (object.ReferenceEquals(this, obj))
                {
                    return true;
                }
                
                if (object.ReferenceEquals(null, obj))
                {
                    System.GC.KeepAlive(this);
                    return false;
                }
                
                // Types are compared before the cast, so a foreign object returns false instead of
                // throwing InvalidCastException.
                Type typeA = GetType();
                Type typeB = obj.GetType();
                
                // The objects are same-type or CastFrom allowed on a subclass.
                if (!typeA.Equals(typeB) && !typeB.IsSubclassOf(typeA))
                {
                    System.GC.KeepAlive(this);
                    return false;
                }
                
                __cast1 = (PrsMgr_Presentations.Iterator) obj;
                                // Same test as IsEqual: only the first int of each native iterator
                                // is compared.
                                bool __ret = (*(int*) this._NativeInstance) == (*(int*) __cast1._NativeInstance);
                System.GC.KeepAlive(this);
                return __ret;
            }
        }
    }
}
