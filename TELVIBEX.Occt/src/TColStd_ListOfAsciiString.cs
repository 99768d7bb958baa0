/*
 * Wraps a native list of ASCII strings so C# code can add, reverse, count and enumerate its items
 * through raw pointers. Each adding method allocates a fresh native string, passes the item's
 * native pointer to a native list routine, copies the string that routine returns into the fresh
 * one and returns a wrapper over that copy. Enumeration builds an 8-byte native iterator block by
 * hand: its first 32-bit word holds the current node address and its second the previous one. The
 * nested Iterator reads and advances those words, and its NativeAsciiStringIterator base drives it
 * through MoveNext, which skips Next on the first call.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Collections.Generic;

    public sealed partial class TColStd_ListOfAsciiString : NCollection_BaseList, System.Collections.Generic.IEnumerable<TCollection_AsciiString>
    {

        /// <summary>
        /// Returns the underlying native pointer
        /// </summary>
        public unsafe AsciiStringListHandle* NativeInstance
        {
            // Only casts the held address to the list handle type; no native call is made.
            get
            {
                return (AsciiStringListHandle*)_NativeInstance;
            }
        }

        public unsafe int Size()
        {
            // Reads the 32-bit int 16 bytes into the native list object directly instead of
            // calling native code; the real and transient lists read the same offset.
            int returnVal = (int)(*(int*)((nint)_NativeInstance + (nint)16u));
            // Keeps the wrapper reachable until after the raw read, so it cannot be collected
            // while the native memory is still being read.
            System.GC.KeepAlive(this);
            return returnVal;
        }

        /// <summary>
        /// Add an item at the end
        /// </summary>
        public unsafe TCollection_AsciiString Append(TCollection_AsciiString theItem)
        {
            global::TCollection_AsciiString* returnVal;

            // Allocates the 8-byte native string that will receive the copy of the added item;
            // aipf's result is null-checked before ajew runs on it.
            global::TCollection_AsciiString* nativeString = (global::TCollection_AsciiString*)(global::Module1.aipf(8u));
            bool constructed = false;
            try
            {
                if ((System.IntPtr)nativeString != ((System.IntPtr)((void*)0)))
                {
                    returnVal = global::Module1.ajew(nativeString);
                }
                else
                {
                    returnVal = (global::TCollection_AsciiString*)0;
                }
                // Marks success so the finally block leaves the allocation alone; only an
                // exception thrown by ajew reaches the cleanup with constructed still false.
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    // On failure the block from aipf is released with ReleaseMemory through
                    // ___CxxCallUnwindDelDtor, and the exception keeps propagating.
                    global::Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>)(&global::Module1.ReleaseMemory), (void *)nativeString);
                }
            }
            // adxh receives the list and the item's native string; a null theItem throws
            // NullReferenceException here when its NativeInstance is read.
            global::TCollection_AsciiString* nativeResult = global::Module1.adxh((AsciiStringListHandle *)_NativeInstance, theItem.NativeInstance);
            // Copies the string adxh returned into the freshly allocated block, so the wrapper
            // built below refers to returnVal and never to nativeResult itself.
            global::Module1.AssignAsciiString((global::TCollection_AsciiString *)returnVal, (global::TCollection_AsciiString *)nativeResult);
            System.GC.KeepAlive(this);
            TCollection_AsciiString returnValWrapper;
            // returnVal is null only when aipf returned null; in that case no wrapper is created
            // and the method returns null.
            if ((System.IntPtr)returnVal == ((System.IntPtr)((void*)0)))
            {
                returnValWrapper = (TCollection_AsciiString)null;
            }
            else
            {
                returnValWrapper = new TCollection_AsciiString(returnVal);
            }
            return (TCollection_AsciiString)returnValWrapper;
        }

        /// <summary>
        /// Add an item at the beginning
        /// </summary>
        public unsafe TCollection_AsciiString Prepend(TCollection_AsciiString theItem)
        {
            global::TCollection_AsciiString* returnVal;

            // Same allocate, call, copy and wrap sequence as Append, with adxg as the native list
            // call instead of adxh.
            global::TCollection_AsciiString* nativeString = (global::TCollection_AsciiString*)(global::Module1.aipf(8u));
            bool constructed = false;
            try
            {
                if ((System.IntPtr)nativeString != ((System.IntPtr)((void*)0)))
                {
                    returnVal = global::Module1.ajew(nativeString);
                }
                else
                {
                    returnVal = (global::TCollection_AsciiString*)0;
                }
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    global::Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>)(&global::Module1.ReleaseMemory), (void *)nativeString);
                }
            }
            // adxg gets the list and the item's native pointer; theItem must not be null, because
            // its NativeInstance is read here.
            global::TCollection_AsciiString* nativeResult = global::Module1.adxg((AsciiStringListHandle *)_NativeInstance, theItem.NativeInstance);
            global::Module1.AssignAsciiString((global::TCollection_AsciiString *)returnVal, (global::TCollection_AsciiString *)nativeResult);
            System.GC.KeepAlive(this);
            TCollection_AsciiString returnValWrapper;
            if ((System.IntPtr)returnVal == ((System.IntPtr)((void*)0)))
            {
                returnValWrapper = (TCollection_AsciiString)null;
            }
            else
            {
                returnValWrapper = new TCollection_AsciiString(returnVal);
            }
            return (TCollection_AsciiString)returnValWrapper;
        }

        /// <summary>
        /// Add an item before theIter
        /// The iterator still points to the same item
        /// </summary>
        public unsafe TCollection_AsciiString InsertBefore(TCollection_AsciiString theItem, TColStd_ListOfAsciiString.Iterator theIter)
        {
            global::TCollection_AsciiString* returnVal;

            // Follows the same sequence as Append; the only difference is the native call below,
            // which also receives the iterator's block.
            global::TCollection_AsciiString* nativeString = (global::TCollection_AsciiString*)(global::Module1.aipf(8u));
            bool constructed = false;
            try
            {
                if ((System.IntPtr)nativeString != ((System.IntPtr)((void*)0)))
                {
                    returnVal = global::Module1.ajew(nativeString);
                }
                else
                {
                    returnVal = (global::TCollection_AsciiString*)0;
                }
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    global::Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>)(&global::Module1.ReleaseMemory), (void *)nativeString);
                }
            }
            // adxd gets the list, the item's native string and theIter's native block; both
            // theItem and theIter must be non-null, since their NativeInstance is read here.
            global::TCollection_AsciiString* nativeResult = global::Module1.adxd((AsciiStringListHandle *)_NativeInstance, theItem.NativeInstance, theIter.NativeInstance);
            global::Module1.AssignAsciiString((global::TCollection_AsciiString *)returnVal, (global::TCollection_AsciiString *)nativeResult);
            System.GC.KeepAlive(this);
            TCollection_AsciiString returnValWrapper;
            if ((System.IntPtr)returnVal == ((System.IntPtr)((void*)0)))
            {
                returnValWrapper = (TCollection_AsciiString)null;
            }
            else
            {
                returnValWrapper = new TCollection_AsciiString(returnVal);
            }
            return (TCollection_AsciiString)returnValWrapper;
        }

        /// <summary>
        /// Add an item after theIter
        /// The iterator still points to the same item
        /// </summary>
        public unsafe TCollection_AsciiString InsertAfter(TCollection_AsciiString theItem, TColStd_ListOfAsciiString.Iterator theIter)
        {
            global::TCollection_AsciiString* returnVal;

            global::TCollection_AsciiString* nativeString = (global::TCollection_AsciiString*)(global::Module1.aipf(8u));
            bool constructed = false;
            try
            {
                if ((System.IntPtr)nativeString != ((System.IntPtr)((void*)0)))
                {
                    returnVal = global::Module1.ajew(nativeString);
                }
                else
                {
                    returnVal = (global::TCollection_AsciiString*)0;
                }
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    global::Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>)(&global::Module1.ReleaseMemory), (void *)nativeString);
                }
            }
            // Same as InsertBefore except that the native call is adxc; theItem and theIter are
            // both dereferenced for their native pointers.
            global::TCollection_AsciiString* nativeResult = global::Module1.adxc((AsciiStringListHandle *)_NativeInstance, theItem.NativeInstance, theIter.NativeInstance);
            global::Module1.AssignAsciiString((global::TCollection_AsciiString *)returnVal, (global::TCollection_AsciiString *)nativeResult);
            System.GC.KeepAlive(this);
            TCollection_AsciiString returnValWrapper;
            if ((System.IntPtr)returnVal == ((System.IntPtr)((void*)0)))
            {
                returnValWrapper = (TCollection_AsciiString)null;
            }
            else
            {
                returnValWrapper = new TCollection_AsciiString(returnVal);
            }
            return (TCollection_AsciiString)returnValWrapper;
        }

        /// <summary>
        /// Reverses the order of items in the list
        /// </summary>
        public unsafe void Reverse()
        {
            // Passes the list's native address to aivh, the same routine the real and transient
            // lists call; nothing is allocated or returned.
            global::Module1.aivh(_NativeInstance);
            System.GC.KeepAlive(this);
        }

        public unsafe IEnumerator<TCollection_AsciiString> GetEnumerator()
        {
            // Builds the 8-byte iterator block directly instead of calling a native constructor:
            // word 0 is copied from the int 8 bytes into the list, and word 1 is set to 0.
            AsciiStringIteratorHandle* nativeIterator = (AsciiStringIteratorHandle*)(global::Module1.@new(8u));
            bool constructed = false;
            AsciiStringIteratorHandle* returnVal;
            try
            {
                // Example: if the word at list offset 8 holds node A, the block becomes {A, 0}. If
                // that word is 0, the block is {0, 0} and the first MoveNext returns false.
                if ((System.IntPtr)nativeIterator != ((System.IntPtr)((void*)0)))
                {
                    *(int*)((nint)nativeIterator + (nint)0u) = (int)(*(int*)((nint)_NativeInstance + (nint)8u));
                    *(int*)((nint)nativeIterator + (nint)4u) = (int)(0);
                    returnVal = nativeIterator;
                }
                else
                {
                    returnVal = (AsciiStringIteratorHandle*)0;
                }
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    // Runs only if setting up the block threw, and frees it with the same 8-byte
                    // size it was allocated with.
                    global::Module1.delete((void *)nativeIterator, 8u);
                }
            }
            // The Iterator is created with deleteOnFinalize true, so its Dispose or finalizer
            // deletes this block with size 8 through NativeObject2.DeleteInstance.
            TColStd_ListOfAsciiString.Iterator returnValWrapper = new TColStd_ListOfAsciiString.Iterator(returnVal);
            System.GC.KeepAlive(this);
            return (System.Collections.Generic.IEnumerator<TCollection_AsciiString>)returnValWrapper;
        }

        /// <summary>
        /// Duplicates GetEnumerator but returns the non-generic interface; any change to the block
        /// setup must be made in both methods.
        /// </summary>
        public unsafe System.Collections.IEnumerator GetEnumerator2()
        {
            AsciiStringIteratorHandle* nativeIterator = (AsciiStringIteratorHandle*)(global::Module1.@new(8u));
            bool constructed = false;
            AsciiStringIteratorHandle* returnVal;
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
                    returnVal = (AsciiStringIteratorHandle*)0;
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
            TColStd_ListOfAsciiString.Iterator returnValWrapper = new TColStd_ListOfAsciiString.Iterator(returnVal);
            System.GC.KeepAlive(this);
            return (System.Collections.IEnumerator)returnValWrapper;
        }

        /// <summary>
        /// Routes the non-generic IEnumerable call to GetEnumerator2, so a foreach over the list
        /// typed as IEnumerable uses the same block layout.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator2();
        }

        public sealed partial class Iterator : NativeAsciiStringIterator
        {
            /// <summary>
            /// Item of the current node, stored after the node's next link.
            /// The string is assigned into a new native string of its own.
            /// </summary>
            public sealed override unsafe TCollection_AsciiString Value()
            {
                // Reads the current-node word as a 32-bit address and adds 4 to reach the item;
                // call this only while More returns true.
                byte* __item = (byte*)*(uint*)_NativeInstance + 4;
                // The copy goes into a new 8-byte block from @new, initialized by
                // ConstructAsciiString, and the returned wrapper wraps that block.
                var __copy = Module1.ConstructAsciiString((global::TCollection_AsciiString*)Module1.@new(8u));
                Module1.AssignAsciiString(__copy, (global::TCollection_AsciiString*)__item);
                GC.KeepAlive(this);
                return new TCollection_AsciiString(__copy);
            }

            /// <summary>
            /// Moves to the next node: the current node (first word) becomes the previous one (second
            /// word) and the current word takes that node's next link.
            /// </summary>
            public sealed override unsafe void Next()
            {
                // Trace for nodes A then B then end: {A, 0} becomes {B, A}, then {0, B}, after
                // which More returns false. Next reads through word 0, so it must not be called
                // once More is false.
                int* __it = (int*)_NativeInstance;
                __it[1] = __it[0];
                __it[0] = *(int*)(nint)__it[0];
                GC.KeepAlive(this);
            }



            /// <summary>
            /// Always passes deleteOnFinalize true, so every Iterator built through this
            /// constructor owns its native block; the base constructor sets _Started to false.
            /// </summary>
            public unsafe Iterator(AsciiStringIteratorHandle* nativeInstance) : base(nativeInstance, (bool)(true))
            {
            }

            /// <summary>
            /// Returns the underlying native pointer
            /// </summary>
            public unsafe AsciiStringIteratorHandle* NativeInstance
            {
                get
                {
                    return (AsciiStringIteratorHandle*)_NativeInstance;
                }
            }

            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
            public sealed override unsafe bool More()
            {
                // A non-zero current-node word means an item is available; the previous-node word
                // is not consulted.
                bool returnVal = (bool)((*(int*)_NativeInstance != (int)0) ? ((bool)(true)) : ((bool)(false)));
                System.GC.KeepAlive(this);
                return returnVal;
            }

            /// <summary>
            /// Unlike Value, this allocates through aipf and ajew with the same null check and
            /// unwind cleanup as Append, then copies the current node's item into that allocation.
            /// </summary>
            public unsafe TCollection_AsciiString ChangeValue()
            {
                global::TCollection_AsciiString* returnVal;

                global::TCollection_AsciiString* nativeString = (global::TCollection_AsciiString*)(global::Module1.aipf(8u));
                bool constructed = false;
                try
                {
                    if ((System.IntPtr)nativeString != ((System.IntPtr)((void*)0)))
                    {
                        returnVal = global::Module1.ajew(nativeString);
                    }
                    else
                    {
                        returnVal = (global::TCollection_AsciiString*)0;
                    }
                    constructed = true;
                }
                finally
                {
                    if (!constructed)
                    {
                        global::Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>)(&global::Module1.ReleaseMemory), (void *)nativeString);
                    }
                }
                // The source address is the current-node word plus 4, matching Value, so the block
                // must be pointing at a node.
                global::Module1.AssignAsciiString((global::TCollection_AsciiString *)returnVal, (global::TCollection_AsciiString *)(*(int*)_NativeInstance + (nint)4u));
                System.GC.KeepAlive(this);
                TCollection_AsciiString returnValWrapper;
                if ((System.IntPtr)returnVal == ((System.IntPtr)((void*)0)))
                {
                    returnValWrapper = (TCollection_AsciiString)null;
                }
                else
                {
                    returnValWrapper = new TCollection_AsciiString(returnVal);
                }
                return (TCollection_AsciiString)returnValWrapper;
            }
        }
    }

}
