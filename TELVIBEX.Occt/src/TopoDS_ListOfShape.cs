/*
 * Wraps a native list of TopoDS_Shape items so that managed code can enumerate it. GetEnumerator
 * allocates an 8-byte native iterator whose first word is the current node and whose second word
 * is the previous node. It seeds that block from the list and passes ownership to an Iterator.
 * ShapeIteratorBase.MoveNext then drives More, Next and Value over the block. Size and the
 * iterator read the list's memory directly, while Reverse calls native code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe partial class TopoDS_ListOfShape : NCollection_BaseList, IEnumerable<TopoDS_Shape>
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal unsafe TopoDS_ListOfShape(global::TopoDS_ListOfShape* nativeInstance) : base((global::NCollection_BaseList*)nativeInstance)
        {
        }

        
        /// <summary>
        /// Returns the base pointer reinterpreted as NativeShapeList2*.
        /// </summary>
        public new unsafe NativeShapeList2* NativeInstance
        {
            get { unsafe { return (NativeShapeList2*)_NativeInstance; } }
        }

        public int Size()
        {
            unsafe
            {
                // The count is the int at offset 16 of the native list, read without a native
                // call.
                var __ret = *(int*)((IntPtr)_NativeInstance + 16);
                GC.KeepAlive(this);
                return __ret;
            }
        }

        public void Reverse()
        {
            unsafe
            {
                Module1.aivh(_NativeInstance);
                GC.KeepAlive(this);
            }
        }
        
        public IEnumerator<TopoDS_Shape> GetEnumerator()
        {
            unsafe
            {
                NativeListIterator2* __result0;
                // Eight bytes hold the iterator's two words; NativeIteratorHandle5.DeleteInstance
                // later frees the block with this same size.
                var __allocated0 = (NativeListIterator2*)Module1.@new(8u);
                var __ownsNativeInstance0 = false;
                try
                {
                    // The current word takes the int at offset 8 of the list, and the previous
                    // word is zeroed. When that int is 0, More is false and the first MoveNext
                    // returns false.
                    if (__allocated0 != null)
                    {
                        *(int *)__allocated0 = *(int*)((IntPtr)_NativeInstance + 8);
                        *(int*)((IntPtr)__allocated0 + 4) = 0;
                        __result0 = __allocated0;
                        __ownsNativeInstance0 = true;
                    }
                    else
                    {
                        // If allocation gave null, the Iterator wraps a null pointer and reports
                        // itself disposed.
                        __result0 = null;
                        __ownsNativeInstance0 = true;
                    }
                    // The pointer constructor marks the iterator as owner, which is why the flag
                    // is set in both branches and the finally block leaves the block to the
                    // iterator.
                    var __ret = new TELVIBEX.Occt.TopoDS_ListOfShape.Iterator(__result0);
                    GC.KeepAlive(this);
                    return __ret;
                }
                finally
                {
                    if (!__ownsNativeInstance0)
                    {
                        Module1.delete(__allocated0, 8u);
                    }
                }
            }
        }

        /// <summary>
        /// Non-generic counterpart of GetEnumerator that builds the same Iterator; the explicit
        /// IEnumerable.GetEnumerator below routes here.
        /// </summary>
        public IEnumerator GetEnumerator2()
        {
            unsafe
            {
                NativeListIterator2* __result0;
                var __allocated0 = (NativeListIterator2*)Module1.@new(8u);
                var __ownsNativeInstance0 = false;
                try
                {
                    if (__allocated0 != null)
                    {
                        *(int *)__allocated0 = *(int*)((IntPtr)_NativeInstance + 8);
                        *(int*)((IntPtr)__allocated0 + 4) = 0;
                        __result0 = __allocated0;
                        __ownsNativeInstance0 = true;
                    }
                    else
                    {
                        __result0 = null;
                        __ownsNativeInstance0 = true;
                    }
                    var __ret = new TELVIBEX.Occt.TopoDS_ListOfShape.Iterator(__result0);
                    GC.KeepAlive(this);
                    return __ret;
                }
                finally
                {
                    if (!__ownsNativeInstance0)
                    {
                        Module1.delete(__allocated0, 8u);
                    }
                }
            }
        }
        
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator2();
        }
        public sealed partial class Iterator : ShapeIteratorBase
        {
            /// <summary>
            /// Item of the current node, stored after the node's next link.
            /// It is copied into a new native block of its own, so the wrapper does not point into the list.
            /// </summary>
            public sealed override unsafe TopoDS_Shape Value()
            {
                // The iterator's first word is read as a 32-bit node address, and the item starts
                // 4 bytes past it.
                byte* __item = (byte*)*(uint*)_NativeInstance + 4;
                var __copy = (global::TopoDS_Shape*)Module1.@new((uint)12);
                // Exactly 12 bytes are copied, which is the size of the block just allocated.
                Buffer.MemoryCopy(__item, __copy, 12, 12);
                GC.KeepAlive(this);
                return new TopoDS_Shape(__copy);
            }

            /// <summary>
            /// Moves to the next node: the current node (first word) becomes the previous one (second
            /// word) and the current word takes that node's next link.
            /// </summary>
            public sealed override unsafe void Next()
            {
                int* __it = (int*)_NativeInstance;
                // Example over nodes A then B: starting from (A, 0), one call gives (B, A) and the
                // next gives (0, B), after which More is false.
                __it[1] = __it[0];
                __it[0] = *(int*)(nint)__it[0];
                GC.KeepAlive(this);
            }


            
            /// <summary>
            /// Borrows an iterator held by reference; it is not freed on disposal.
            /// </summary>
            public Iterator(ref NativeListIterator2 nativeInstance) :
                base((NativeListIterator2*)Unsafe.AsPointer(ref nativeInstance), false)
            {
            }
            
            /// <summary>
            /// Owns the pointer; GetEnumerator uses this form so that disposing the enumerator
            /// frees the 8-byte block.
            /// </summary>
            public Iterator(NativeListIterator2* nativeInstance) :
                base(nativeInstance, true)
            {
            }
            
            public unsafe NativeListIterator2* NativeInstance
            {
                get { unsafe { return (NativeListIterator2*)_NativeInstance; } }
            }
            
            public override bool More()
            {
                unsafe
                {
                    // True while the current-node word is nonzero; MoveNext checks it after each
                    // Next.
                    var __ret = *(int*)_NativeInstance == 0 ? false : true;
                    GC.KeepAlive(this);
                    return __ret;
                }
            }
        }
    }
}
