/*
 * Wraps a native list of doubles: it reads the count and the first and last items, reverses the
 * list in place and enumerates it. Enumeration uses the same hand-built 8-byte iterator block as
 * the string list. Word 0 holds the current node address and word 1 the previous one;
 * Iterator.Next advances them, More tests them, and MoveNext in NativeRealIterator skips Next on
 * its first call. Items are read straight from node memory 8 bytes past the node address, with no
 * native call and no wrapper object.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Collections.Generic;

    public sealed partial class TColStd_ListOfReal : NCollection_BaseList, System.Collections.Generic.IEnumerable<double>
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal unsafe TColStd_ListOfReal(global::TColStd_ListOfReal* nativeInstance) : base((global::NCollection_BaseList*)nativeInstance)
        {
        }


        /// <summary>
        /// Returns the underlying native pointer
        /// </summary>
        public unsafe NativeListOfReal* NativeInstance
        {
            get
            {
                return (NativeListOfReal*)_NativeInstance;
            }
        }

        public unsafe int Size()
        {
            // Same offset-16 read as the other lists, with no native call.
            int returnVal = (int)(*(int*)((nint)_NativeInstance + (nint)16u));
            System.GC.KeepAlive(this);
            return returnVal;
        }

        public unsafe double First()
        {
            // ardq returns a pointer to the stored double, which is dereferenced here; the double
            // is copied out, so later changes to the list do not alter the returned value.
            double returnVal = (double)(*global::Module1.ardq((NativeListOfReal *)_NativeInstance));
            System.GC.KeepAlive(this);
            return returnVal;
        }

        public unsafe double Last()
        {
            // Same as First, but through ardp.
            double returnVal = (double)(*global::Module1.ardp((NativeListOfReal *)_NativeInstance));
            System.GC.KeepAlive(this);
            return returnVal;
        }

        /// <summary>
        /// Reverses the order of items in the list
        /// </summary>
        public unsafe void Reverse()
        {
            // Shares aivh with the other lists; the list is reordered in place.
            global::Module1.aivh(_NativeInstance);
            System.GC.KeepAlive(this);
        }

        public unsafe IEnumerator<double> GetEnumerator()
        {
            // Example: if the list word at offset 8 holds node N, the block becomes {N, 0}. The
            // Iterator takes ownership with deleteOnFinalize true and frees the 8 bytes through
            // NativeResource.DeleteInstance.
            RealIteratorHandle* nativeIterator = (RealIteratorHandle*)(global::Module1.@new(8u));
            bool constructed = false;
            RealIteratorHandle* returnVal;
            try
            {
                if ((System.IntPtr)nativeIterator != ((System.IntPtr)((void*)0)))
                {
                    *(int*)((nint)nativeIterator + (nint)0u) = (int)(*(int*)((nint)_NativeInstance + (nint)8u));
                    *(int*)((nint)nativeIterator + (nint)4u) = (int)(0);
                    returnVal = nativeIterator;
                }
                else
                {
                    returnVal = (RealIteratorHandle*)0;
                }
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    global::Module1.delete((void *)nativeIterator, 8u);
                }
            }
            TColStd_ListOfReal.Iterator returnValWrapper = new TColStd_ListOfReal.Iterator(returnVal);
            System.GC.KeepAlive(this);
            return (System.Collections.Generic.IEnumerator<double>)returnValWrapper;
        }

        /// <summary>
        /// Copy of GetEnumerator for the non-generic interface; keep both block setups identical.
        /// </summary>
        public unsafe System.Collections.IEnumerator GetEnumerator2()
        {
            RealIteratorHandle* nativeIterator = (RealIteratorHandle*)(global::Module1.@new(8u));
            bool constructed = false;
            RealIteratorHandle* returnVal;
            try
            {
                if ((System.IntPtr)nativeIterator != ((System.IntPtr)((void*)0)))
                {
                    *(int*)((nint)nativeIterator + (nint)0u) = (int)(*(int*)((nint)_NativeInstance + (nint)8u));
                    *(int*)((nint)nativeIterator + (nint)4u) = (int)(0);
                    returnVal = nativeIterator;
                }
                else
                {
                    returnVal = (RealIteratorHandle*)0;
                }
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    global::Module1.delete((void *)nativeIterator, 8u);
                }
            }
            TColStd_ListOfReal.Iterator returnValWrapper = new TColStd_ListOfReal.Iterator(returnVal);
            System.GC.KeepAlive(this);
            return (System.Collections.IEnumerator)returnValWrapper;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator2();
        }

        public sealed partial class Iterator : NativeRealIterator
        {
            /// <summary>
            /// Item of the current node, stored after the node's next link.
            /// </summary>
            public sealed override unsafe double Value()
            {
                // Example: a current node at 0x1000 yields its double from 0x1008; the offset here
                // is 8, not the 4 used by the string list.
                byte* __item = (byte*)*(uint*)_NativeInstance + 8;
                double __ret = *(double*)__item;
                GC.KeepAlive(this);
                return __ret;
            }

            /// <summary>
            /// Moves to the next node: the current node (first word) becomes the previous one (second
            /// word) and the current word takes that node's next link.
            /// </summary>
            public sealed override unsafe void Next()
            {
                // Same two-word step as the string iterator, where {N, P} becomes {next of N, N};
                // it reads through word 0, so word 0 must be non-zero.
                int* __it = (int*)_NativeInstance;
                __it[1] = __it[0];
                __it[0] = *(int*)(nint)__it[0];
                GC.KeepAlive(this);
            }



            /// <summary>
            /// Owns the block it receives; disposing or finalizing the Iterator deletes it.
            /// </summary>
            public unsafe Iterator(RealIteratorHandle* nativeInstance) : base(nativeInstance, (bool)(true))
            {
            }

            /// <summary>
            /// Returns the underlying native pointer
            /// </summary>
            public unsafe RealIteratorHandle* NativeInstance
            {
                get
                {
                    return (RealIteratorHandle*)_NativeInstance;
                }
            }

            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
            public sealed override unsafe bool More()
            {
                // Returns true while the current-node word is non-zero.
                bool returnVal = (bool)((*(int*)_NativeInstance != (int)0) ? ((bool)(true)) : ((bool)(false)));
                System.GC.KeepAlive(this);
                return returnVal;
            }
        }
    }

}
