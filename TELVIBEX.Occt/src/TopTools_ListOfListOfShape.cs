/*
 * Wraps a native list whose items are shape lists and enumerates them through an owned native
 * iterator made of two 4-byte words: the current node and the previous one. GetEnumerator and
 * GetEnumerator2 build the same iterator, seeding the current word from the int at byte offset 8
 * of the list and the previous word with 0, and hand it to an owning Iterator. Size reads a count
 * at byte offset 16 without a native call, and Reverse forwards to Module1.ReverseList.
 */
using System;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace TELVIBEX.Occt
{
    public sealed partial class TopTools_ListOfListOfShape : NCollection_BaseList, IEnumerable<TopoDS_ListOfShape>
    {
        /// <summary>
        /// Reinterprets the base-class pointer as the list-of-lists type; no conversion takes
        /// place.
        /// </summary>
        public unsafe NativeListOfLists* NativeInstance
        {
            get
            {
                return (NativeListOfLists*)_NativeInstance;
            }
        }

        public unsafe int Size() { int size = *(int*)((byte*)_NativeInstance + 16); GC.KeepAlive(this); return size; }

        public unsafe void Reverse() { Module1.ReverseList(_NativeInstance); GC.KeepAlive(this); }

        public unsafe IEnumerator<TopoDS_ListOfShape> GetEnumerator()
        {
            NativeListIterator3* memory = (NativeListIterator3*)Module1.@new(8u);
            bool initialized = false;
            NativeListIterator3* iterator;
            try
            {
                // If the word at offset 8 is 0, More reports false at once and the enumeration
                // yields nothing.
                if (memory != null)
                {
                    *(int*)memory = *(int*)((byte*)_NativeInstance + 8);
                    *(int*)((byte*)memory + 4) = 0;
                    iterator = memory;
                }
                else
                {
                    iterator = null;
                }

                initialized = true;
            }
            finally
            {
                // If filling the block threw, the block is freed before the exception continues.
                if (!initialized)
                {
                    Module1.delete((void*)memory, 8u);
                }
            }

            // The Iterator owns the block, so disposing the enumerator, as foreach does, frees it.
            TopTools_ListOfListOfShape.Iterator enumerator = new TopTools_ListOfListOfShape.Iterator(iterator);
            GC.KeepAlive(this);
            return enumerator;
        }

        public unsafe System.Collections.IEnumerator GetEnumerator2()
        {
            NativeListIterator3* memory = (NativeListIterator3*)Module1.@new(8u);
            bool initialized = false;
            NativeListIterator3* iterator;
            try
            {
                if (memory != null)
                {
                    *(int*)memory = *(int*)((byte*)_NativeInstance + 8);
                    *(int*)((byte*)memory + 4) = 0;
                    iterator = memory;
                }
                else
                {
                    iterator = null;
                }

                initialized = true;
            }
            finally
            {
                if (!initialized)
                {
                    Module1.delete((void*)memory, 8u);
                }
            }

            TopTools_ListOfListOfShape.Iterator enumerator = new TopTools_ListOfListOfShape.Iterator(iterator);
            GC.KeepAlive(this);
            return enumerator;
        }

        /// <summary>
        /// Non-generic enumeration goes through GetEnumerator2, which builds the same iterator.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator2();
        }

        public sealed unsafe partial class Iterator : NativeListEnumeratorBase
        {
            /// <summary>
            /// Item of the current node, stored after the node's next link.
            /// It is copied into a new native block of its own, so the wrapper does not point into the list.
            /// </summary>
            public sealed override unsafe TopoDS_ListOfShape Value()
            {
                // The first word is read as a 32-bit address, and the item starts 4 bytes into
                // that node.
                byte* __item = (byte*)*(uint*)_NativeInstance + 4;
                var __copy = (global::TopoDS_ListOfShape*)Module1.@new((uint)20);
                // Copies 20 bytes, the size allocated for the copy, into the new block.
                Buffer.MemoryCopy(__item, __copy, 20, 20);
                GC.KeepAlive(this);
                // Every access to Value or Current allocates and copies again.
                return new TopoDS_ListOfShape(__copy);
            }

            /// <summary>
            /// Moves to the next node: the current node (first word) becomes the previous one (second
            /// word) and the current word takes that node's next link.
            /// </summary>
            public sealed override unsafe void Next()
            {
                int* __it = (int*)_NativeInstance;
                __it[1] = __it[0];
                // Example: a current node A whose next link is B, with previous node P, becomes
                // current B with previous A.
                __it[0] = *(int*)(nint)__it[0];
                GC.KeepAlive(this);
            }


            public Iterator(ref NativeListIterator3 nativeInstance) : base((NativeListIterator3*)Unsafe.AsPointer(ref nativeInstance), false)
            {

            }

            public Iterator(NativeListIterator3* nativeInstance) : base(nativeInstance, true)
            {

            }

            public NativeListIterator3* NativeInstance
            {
                get
                {
                    return _NativeInstance;
                }
            }

            [return: MarshalAs(UnmanagedType.U1)]
            public sealed override bool More()
            {
                bool more;
                // A current word of 0 means no node remains, so MoveNext returns false.
                if (*(int*)_NativeInstance == 0)
                {
                    more = false;
                }
                else
                {
                    more = true;
                }

                GC.KeepAlive(this);
                return more;
            }
        }
    }
}
