/*
 * Wraps a native list of integers and enumerates it with a small native cursor. The size is read
 * from byte offset 16, and the end values and reversal go through Module1 calls. CreateIterator
 * allocates an 8-byte cursor whose first word starts at the word read from the list at offset 8
 * and whose second starts at zero. It wraps that cursor in an owning Iterator, so disposing the
 * enumerator, as foreach does, frees the block through NativeObject.DeleteInstance. The Iterator
 * walks by following each node's link word and reads the value stored just after it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed partial class TColStd_ListOfInteger : NCollection_BaseList, IEnumerable<int>
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal unsafe TColStd_ListOfInteger(global::TColStd_ListOfInteger* nativeInstance) : base((global::NCollection_BaseList*)nativeInstance)
        {
        }

        public unsafe NativeListNodeHandle* NativeInstance
        {
            get
            {
                return (NativeListNodeHandle*)_NativeInstance;
            }
        }

        public int Size ()
        {
            int ret_val;
            unsafe
            {
                // Count taken from the field at byte offset 16 of the list.
                ret_val = ((int)(*(int*)((nint)_NativeInstance + (nint)16)));
            }
            GC.KeepAlive(this);
            return ret_val;
        }

        public int First ()
        {
            int ret_val;
            unsafe
            {
                // Module1.arhv gives a pointer to the first value, dereferenced at once.
                ret_val = ((int)(*Module1.arhv((NativeListNodeHandle*)_NativeInstance)));
            }
            GC.KeepAlive(this);
            return ret_val;
        }

        public int Last ()
        {
            int ret_val;
            unsafe
            {
                // Module1.arhu likewise yields a pointer to the last value.
                ret_val = ((int)(*Module1.arhu((NativeListNodeHandle*)_NativeInstance)));
            }
            GC.KeepAlive(this);
            return ret_val;
        }

        public void Reverse ()
        {
            unsafe
            {
                // Reversal is done natively by Module1.aivh.
                Module1.aivh(_NativeInstance);
            }
            GC.KeepAlive(this);
        }

        public IEnumerator<int> GetEnumerator ()
        {
            // Each call builds a fresh iterator at the list's start; the caller owns it and
            // disposing it frees the native cursor.
            TColStd_ListOfInteger.Iterator result = CreateIterator();
            GC.KeepAlive(this);
            return result;
        }

        public IEnumerator GetEnumerator2 ()
        {
            TColStd_ListOfInteger.Iterator result = CreateIterator();
            GC.KeepAlive(this);
            return result;
        }

        private TColStd_ListOfInteger.Iterator CreateIterator ()
        {
            unsafe
            {
                NativeListHandle* iteratorPtr;
                // Two 32-bit words: the current node and the previous node.
                NativeListHandle* nativeInstance = (NativeListHandle*)Module1.@new(8u);
                bool constructed = false;
                try
                {
                    if (nativeInstance != null)
                    {
                        *(int*)nativeInstance = *(int*)((nint)_NativeInstance + (nint)8);
                        *(int*)((nint)nativeInstance + (nint)4) = 0;
                        iteratorPtr = nativeInstance;
                    }
                    else
                    {
                        iteratorPtr = null;
                    }
                    // Set only when setup has finished; if anything in the try throws, the finally
                    // block frees the block so it does not leak.
                    constructed = true;
                }
                finally
                {
                    if (!constructed)
                    {
                        Module1.delete((void*)nativeInstance, 8u);
                    }
                }
                // The IntPtr overload passes deleteOnFinalize true, so the Iterator owns the
                // block; a null allocation yields an Iterator that IsDisposed reports as disposed.
                return new TColStd_ListOfInteger.Iterator((System.IntPtr)iteratorPtr);
            }
        }

        IEnumerator IEnumerable.GetEnumerator ()
        {
            return GetEnumerator2();
        }

        public sealed partial class Iterator : NativeIterator
        {
            /// <summary>
            /// Borrowed cursor: disposal only drops the pointer.
            /// </summary>
            public unsafe Iterator(NativeListHandle* nativeInstance)
            : base((NativeListHandle*)(nativeInstance), false)
            {
            }

            /// <summary>
            /// Owning cursor, as created by CreateIterator.
            /// </summary>
            public unsafe Iterator(System.IntPtr nativeInstance)
            : base((NativeListHandle*)nativeInstance.ToPointer(), true)
            {
            }

            public unsafe NativeListHandle* NativeInstance
            {
                get
                {
                    return _NativeInstance;
                }
            }

            [return: MarshalAs (UnmanagedType.U1)]
            public sealed override bool More ()
            {
                bool ret_val;
                unsafe
                {
                    // A zero current-node word means the walk has passed the end; the first
                    // MoveNext returns false if the word copied from the list's offset 8 was zero.
                    ret_val = *(int*)_NativeInstance != 0;
                }
                GC.KeepAlive(this);
                return ret_val;
            }

            public sealed override int Value ()
            {
                int ret_val;
                unsafe
                {
                    // The first word is the current node; its value follows the node's link word.
                    ret_val = *(int*)((nint)(*(int*)_NativeInstance) + (nint)4);
                }
                GC.KeepAlive(this);
                return ret_val;
            }

            /// <summary>
            /// Expects More() to be true, because with a zero current word the link read would go
            /// through address zero.
            /// </summary>
            public sealed override void Next ()
            {
                unsafe
                {
                    // The current node becomes the previous one (second word) and its link word
                    // the current one.
                    int current = *(int*)_NativeInstance;
                    *(int*)((nint)_NativeInstance + (nint)4) = current;
                    *(int*)_NativeInstance = *(int*)(nint)current;
                }
                GC.KeepAlive(this);
            }

        }

    }

}
