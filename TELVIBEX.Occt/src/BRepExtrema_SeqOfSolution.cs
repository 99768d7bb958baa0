/*
 * Wraps a native one-based sequence of BRepExtrema_SolutionElem items, with ownership and disposal
 * coming from NativeSequenceBase7. Count queries read the length at byte offset 24 of the native
 * sequence directly, while edits, element access and splitting go through native calls. Element
 * getters allocate a new 88-byte native element and fill it from the stored one, and SetValue uses
 * the same native call in the opposite direction. Enumeration runs from index 1 to the length read
 * when it starts, and Iterator walks the native nodes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using opencascade;
namespace TELVIBEX.Occt
{
    public sealed unsafe partial class BRepExtrema_SeqOfSolution : NativeSequenceBase7, IBRepExtremaSolutionElemList
    {
        /// <summary>
        /// The item at theIndex (the same item ChangeValue gives).
        /// </summary>
        public BRepExtrema_SolutionElem Value(int theIndex)
        {
            return ChangeValue(theIndex);
        }

        public BRepExtrema_SeqOfSolution(NativeSequence7* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
        {
        }
        public BRepExtrema_SeqOfSolution(NativeSequence7* nativeInstance) : base(nativeInstance, true)
        {
        }

        public NativeSequence7* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }
        /// <summary>
        /// Size, Length and Upper all read the same int at byte offset 24, so they always agree.
        /// With one-based indices Upper equals the count; for example, 3 items give indices 1 to 3.
        /// </summary>
        public int Size()
        {
            var __ret = (int) (*(int*)((byte*) _NativeInstance + 24));
            GC.KeepAlive(this);
            return __ret;
        }
        public int Length()
        {
            var __ret = (int) (*(int*)((byte*) _NativeInstance + 24));
            GC.KeepAlive(this);
            return __ret;
        }
        /// <summary>
        /// Constant because indices start at 1; nothing is read from the native sequence.
        /// </summary>
        public int Lower()
        {
            GC.KeepAlive(this);
            return 1;
        }
        public int Upper()
        {
            var __ret = (int) (*(int*)((byte*) _NativeInstance + 24));
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Reads the same count as Length and is true only when that count is 0.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsEmpty()
        {
            var __ret = (*(int*)((byte*) _NativeInstance + 24)) == 0;
            GC.KeepAlive(this);
            return __ret;
        }

        public void Reverse()
        {
            Module1.aivi((NCollection_BaseSequence*) _NativeInstance);
            GC.KeepAlive(this);
        }

        public void Exchange(int I, int J)
        {
            Module1.aivj((NCollection_BaseSequence*) _NativeInstance, (int) I, (int) J);
            GC.KeepAlive(this);
        }

        public void Append(BRepExtrema_SolutionElem theItem)
        {
            Module1.qvd(_NativeInstance, theItem.NativeInstance);
            GC.KeepAlive(this);
        }
        public void Prepend(BRepExtrema_SolutionElem theItem)
        {
            Module1.qvc(_NativeInstance, theItem.NativeInstance);
            GC.KeepAlive(this);
        }
        /// <summary>
        /// The native insert receives theIndex - 1, for example 0 when theIndex is 1. InsertAfter
        /// reaches the same native routine with an iterator position instead of an index.
        /// </summary>
        public void InsertBefore(int theIndex, BRepExtrema_SolutionElem theItem)
        {
            var __native_theItem = theItem.NativeInstance;
            Module1.qva(_NativeInstance, theIndex - 1, __native_theItem);
            GC.KeepAlive(this);
        }
        public void InsertAfter(Iterator thePosition, BRepExtrema_SolutionElem theItem)
        {
            Module1.qva(_NativeInstance, thePosition.NativeInstance, theItem.NativeInstance);
            GC.KeepAlive(this);
        }
        /// <summary>
        /// Runs two native steps in order. First rkt receives theSeq and the header at byte offset
        /// 4 of this sequence, then aivn runs on the base-sequence views of both with theIndex.
        /// theSeq must be non-null, because its pointer is read before either call.
        /// </summary>
        public void Split(int theIndex, BRepExtrema_SeqOfSolution theSeq)
        {
            NativeSequence7* __native0;
            var __native0_1 = theSeq._NativeInstance;
            __native0 = _NativeInstance;
            Module1.rkt(__native0_1, (opencascade.NativeSequenceHeader*)((byte*) __native0 + 4));
            Module1.aivn((NCollection_BaseSequence*) __native0, (int) theIndex, (NCollection_BaseSequence*) __native0_1);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns a separate native element rather than the slot's own address. It allocates 88
        /// bytes, constructs them with qtb, then has aumr fill them from the first item. A null
        /// allocation gives a null result.
        /// </summary>
        public BRepExtrema_SolutionElem ChangeFirst()
        {
            var __mem = (global::BRepExtrema_SolutionElem*) Module1.aipf(88);
            var __ret = __mem != null ? Module1.qtb(__mem) : null;
            Module1.aumr( __ret, Module1.akvk(_NativeInstance));
            GC.KeepAlive(this);
            return __ret != null ? new BRepExtrema_SolutionElem(__ret) : null;
        }
        public BRepExtrema_SolutionElem ChangeLast()
        {
            var __mem = (global::BRepExtrema_SolutionElem*) Module1.aipf(88);
            var __ret = __mem != null ? Module1.qtb(__mem) : null;
            Module1.aumr( __ret, Module1.akvi(_NativeInstance));
            GC.KeepAlive(this);
            return __ret != null ? new BRepExtrema_SolutionElem(__ret) : null;
        }
        /// <summary>
        /// Value routes here too, so both read through this fill-a-new-element path. theIndex is
        /// passed unchanged and is one-based.
        /// </summary>
        public BRepExtrema_SolutionElem ChangeValue(int theIndex)
        {
            var __mem = (global::BRepExtrema_SolutionElem*) Module1.aipf(88);
            var __ret = __mem != null ? Module1.qtb(__mem) : null;
            Module1.aumr( __ret, Module1.akvh(_NativeInstance, (int) theIndex));
            GC.KeepAlive(this);
            return __ret != null ? new BRepExtrema_SolutionElem(__ret) : null;
        }

        /// <summary>
        /// Writes by handing aumr the native slot at theIndex as the target and theItem's element
        /// as the source, the reverse of the getters' call.
        /// </summary>
        public void SetValue(int theIndex, BRepExtrema_SolutionElem theItem)
        {
            var __native_theItem = theItem.NativeInstance;
            Module1.aumr( Module1.akvh(_NativeInstance, (int) theIndex), __native_theItem);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The upper bound is the Length at the time of the call, passed to SolutionElemEnumerator
        /// together with the start index 1.
        /// </summary>
        public IEnumerator<BRepExtrema_SolutionElem> GetEnumerator()
        {
            int _length = Length();
            GC.KeepAlive(this);
            GC.KeepAlive(this);
            return new SolutionElemEnumerator(this, 1, _length);
        }
        public System.Collections.IEnumerator GetEnumerator2()
        {
            int _length = Length();
            GC.KeepAlive(this);
            GC.KeepAlive(this);
            return new SolutionElemEnumerator(this, 1, _length);
        }

        /// <summary>
        /// The non-generic IEnumerable entry point, routed through GetEnumerator2 so both
        /// enumeration forms use the same bounds.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator2();
        }

        public sealed class Iterator : NativeSequenceIteratorBase6
        {
            public Iterator(NativeSequence7.Iterator* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
            {
            }
            public Iterator(NativeSequence7.Iterator* nativeInstance) : base(nativeInstance, true)
            {
            }


            public NativeSequence7.Iterator* NativeInstance
            {
                get
                {
                    return _NativeInstance;
                }
            }
            /// <summary>
            /// An item remains while the int at the start of the native iterator is non-zero.
            /// ChangeValue reads that same location as the current node pointer.
            /// </summary>
            [return: MarshalAs(UnmanagedType.U1)]
            public bool More()
            {
                var __ret = *(int*) _NativeInstance != 0;
                GC.KeepAlive(this);
                return __ret;
            }
            /// <summary>
            /// The element sits at byte offset 8 of the current node and is read into a fresh
            /// 88-byte element, as in the sequence's own getters.
            /// </summary>
            public BRepExtrema_SolutionElem ChangeValue()
            {
                var __mem = (global::BRepExtrema_SolutionElem*) Module1.aipf(88);
                var __ret = __mem != null ? Module1.qtb(__mem) : null;
                Module1.aumr( __ret, (global::BRepExtrema_SolutionElem*)(*(byte**) _NativeInstance + 8));
                GC.KeepAlive(this);
                return __ret != null ? new BRepExtrema_SolutionElem(__ret) : null;
            }

            /// <summary>
            /// Two iterators count as equal when the int at the start of their native state
            /// matches, the same test Equals ends with.
            /// </summary>
            [return: MarshalAs(UnmanagedType.U1)]
            public bool IsEqual(Iterator theOther)
            {
                var __ret = *(int*) _NativeInstance == *(int*) theOther._NativeInstance;
                GC.KeepAlive(this);
                return __ret;
            }
            /// <summary>
            /// Returns true at once for the same wrapper, false for null or an object of an
            /// unrelated type, and otherwise compares native state as IsEqual does.
            /// </summary>
            [return: MarshalAs(UnmanagedType.U1)]
            public override sealed bool Equals(object obj)
            {
                if (ReferenceEquals(this, obj))
                {
                    return true;
                }
                if (ReferenceEquals(null, obj))
                {
                    GC.KeepAlive(this);
                    return false;
                }
                System.Type __object_type, __this_type;
                __this_type = GetType();
                __object_type = obj.GetType();
                if (!__this_type.Equals(__object_type) && !__object_type.IsSubclassOf(__this_type))
                {
                    GC.KeepAlive(this);
                    return false;
                }
                var arg0 =  (Iterator) obj;
                bool __ret = *(int*) _NativeInstance == *(int*) arg0._NativeInstance;
                GC.KeepAlive(this);
                return __ret;
            }
        }
    }
}
