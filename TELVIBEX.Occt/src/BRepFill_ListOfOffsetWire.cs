/*
 * NativeListHandleBase holds a native iterator pointer and an ownership flag, and frees the 8-byte
 * block on disposal or finalization only when it owns it. BRepFill_ListOfOffsetWire wraps a native
 * linked list of offset wires. Its insert methods pass the item to native code and return a
 * separately allocated copy of the stored element, not a view into the list. GetEnumerator builds
 * a two-word native iterator: the current node, then the previous node. It hands that iterator to
 * an owning Iterator, whose More, Next and Value are driven by OffsetWireEnumeratorBase.MoveNext
 * and Current.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Collections;

namespace TELVIBEX.Occt
{
    // Declaration of NativeListHandleBase
    public abstract class NativeListHandleBase : IDisposable
    {
        /// <summary>
        /// Pointer to the native iterator block. It is null after disposal, and IsDisposed and the
        /// dispose path both test for that.
        /// </summary>
        protected unsafe NativeOffsetWireListIterator* _NativeInstance;
        /// <summary>
        /// When true, disposal frees the native block. When false, the block belongs elsewhere and
        /// the wrapper only forgets the pointer.
        /// </summary>
        protected bool _DeleteOnFinalize;

        protected virtual unsafe void DeleteInstance()
        {
            // Frees the 8-byte block and nulls the field, so a second call does nothing.
            NativeOffsetWireListIterator* __old = _NativeInstance;
            if (__old != null)
            {
                Module1.delete((void*) __old, 8u);
                _NativeInstance = null;
            }
        }

        public unsafe NativeListHandleBase(NativeOffsetWireListIterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Builds a wrapper with no native block. The InitMode value is not read, so IsDisposed
        /// reports true.
        /// </summary>
        public unsafe NativeListHandleBase(NativeListHandleBase.InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        /// <summary>
        /// Disposes, then suppresses the finalizer. KeepAlive keeps the object from being finalized
        /// before Dispose has finished.
        /// </summary>
        public unsafe void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Runs only if Dispose was never called, and frees the native block when the wrapper owns
        /// it.
        /// </summary>
        ~NativeListHandleBase()
        {
            Dispose(false);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            bool __isDisposed;
            if (this == null || _NativeInstance == null)
            {
                __isDisposed = true;
            }
            else
            {
                __isDisposed = false;
            }

            return __isDisposed;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            // Equal means the same native pointer, with obj an instance of this object's runtime
            // type. So base.Equals(derived) can be true while derived.Equals(base) is false.
            if (GetType().IsInstanceOfType(obj))
            {
                var inst = (NativeListHandleBase) obj;
                bool __ret = _NativeInstance == inst._NativeInstance;
                GC.KeepAlive(this);
                return __ret;
            }

            return false;
        }

        public override unsafe int GetHashCode()
        {
            // Hashes by native pointer, which matches Equals; a disposed wrapper hashes to 0.
            return (int) _NativeInstance;
        }

        /// <summary>
        /// disposing is not read: explicit disposal and finalization take the same path.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            DisposeUnsafe();
        }

        private void DisposeUnsafe()
        {
            DisposeUnsafe2();
        }

        private unsafe void DisposeUnsafe2()
        {
            // Nulls the pointer even when the wrapper does not own it, so later calls see it as
            // disposed and repeated disposal is harmless.
            if (this != null && _NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }

                _NativeInstance = null;
            }
        }

        public enum InitMode
        {
            Uninitialized = 0
        }
    }

    // Declaration of BRepFill_ListOfOffsetWire
    [SuppressMessage("Microsoft.Design", "CA1049:TypesThatOwnNativeResourcesShouldBeDisposable")]
    public sealed partial class BRepFill_ListOfOffsetWire : NCollection_BaseList, IEnumerable<BRepFill_OffsetWire>
    {
        public unsafe NativeOffsetWireList* NativeInstance
        {
            get
            {
                // Reinterprets the base list pointer as the typed offset-wire list.
                return (NativeOffsetWireList*) _NativeInstance;
            }
        }

        public unsafe int Size()
        {
            // Reads the node count from the int at byte offset 16 of the native list, with no
            // native call.
            int returnVal = *(int*) ((IntPtr) (void*) _NativeInstance + 16);
            GC.KeepAlive(this);
            return returnVal;
        }

        public unsafe BRepFill_OffsetWire Append(BRepFill_OffsetWire @theItem)
        {
            global::BRepFill_OffsetWire* __retval;
            // Prepares a 408-byte native offset wire to hold the copy that is returned. If
            // construction throws, the finally block frees it through OffsetWireDelete. A null
            // allocation makes the method return null.
            global::BRepFill_OffsetWire* __allocated = (global::BRepFill_OffsetWire*) Module1.Allocate(408u);
            bool __allocationSuccess = false;
            try
            {
                if (__allocated != null)
                {
                    __retval = Module1.OffsetWireConstruct(__allocated);
                    __allocationSuccess = true;
                }
                else
                {
                    __retval = null;
                    __allocationSuccess = true;
                }
            }
            finally
            {
                if (!__allocationSuccess)
                {
                    Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>) (&Module1.OffsetWireDelete), (void*) __allocated);
                }
            }

            global::NCollection_BaseList* arg1 = _NativeInstance;
            global::BRepFill_OffsetWire* arg2 = @theItem.NativeInstance;
            // The native append returns the stored element, which is then copied into the fresh
            // block. Changing the returned object therefore does not change the list.
            global::BRepFill_OffsetWire* arg0 = Module1.ListAppend((NativeOffsetWireList*) arg1, arg2);
            Module1.OffsetWireAssign(__retval, arg0);
            GC.KeepAlive(this);
            return __retval != null ? new BRepFill_OffsetWire(__retval) : null;
        }

        public unsafe BRepFill_OffsetWire Prepend(BRepFill_OffsetWire @theItem)
        {
            global::BRepFill_OffsetWire* __retval;
            global::BRepFill_OffsetWire* __allocated = (global::BRepFill_OffsetWire*) Module1.Allocate(408u);
            bool __allocationSuccess = false;
            try
            {
                if (__allocated != null)
                {
                    __retval = Module1.OffsetWireConstruct(__allocated);
                    __allocationSuccess = true;
                }
                else
                {
                    __retval = null;
                    __allocationSuccess = true;
                }
            }
            finally
            {
                if (!__allocationSuccess)
                {
                    Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>) (&Module1.OffsetWireDelete), (void*) __allocated);
                }
            }

            global::NCollection_BaseList* arg1 = _NativeInstance;
            global::BRepFill_OffsetWire* arg2 = @theItem.NativeInstance;
            // Same flow as Append, with the item placed at the front; the result is again a copy
            // of the stored element.
            global::BRepFill_OffsetWire* __ret = Module1.ListPrepend((NativeOffsetWireList*) arg1, arg2);
            Module1.OffsetWireAssign(__retval, __ret);
            GC.KeepAlive(this);
            return __retval != null ? new BRepFill_OffsetWire(__retval) : null;
        }

        public unsafe BRepFill_OffsetWire InsertBefore(BRepFill_OffsetWire @theItem, BRepFill_ListOfOffsetWire.Iterator theIter)
        {
            global::BRepFill_OffsetWire* __retval;
            global::BRepFill_OffsetWire* __allocated = (global::BRepFill_OffsetWire*) Module1.Allocate(408u);
            bool __allocationSuccess = false;
            try
            {
                if (__allocated != null)
                {
                    __retval = Module1.OffsetWireConstruct(__allocated);
                    __allocationSuccess = true;
                }
                else
                {
                    __retval = null;
                    __allocationSuccess = true;
                }
            }
            finally
            {
                if (!__allocationSuccess)
                {
                    Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>) (&Module1.OffsetWireDelete), (void*) __allocated);
                }
            }

            global::NCollection_BaseList* arg1 = _NativeInstance;
            global::BRepFill_OffsetWire* arg2 = @theItem.NativeInstance;
            // Inserts relative to theIter's native position, then copies the stored element out as
            // Append does.
            global::BRepFill_OffsetWire* __ret = Module1.ListInsertBefore((NativeOffsetWireList*) arg1, arg2, theIter.NativeInstance);
            Module1.OffsetWireAssign(__retval, __ret);
            GC.KeepAlive(this);
            return __retval != null ? new BRepFill_OffsetWire(__retval) : null;
        }

        public unsafe BRepFill_OffsetWire InsertAfter(BRepFill_OffsetWire @theItem, BRepFill_ListOfOffsetWire.Iterator theIter)
        {
            global::BRepFill_OffsetWire* __retval;
            global::BRepFill_OffsetWire* __allocated = (global::BRepFill_OffsetWire*) Module1.Allocate(408u);
            bool __allocationSuccess = false;
            try
            {
                if (__allocated != null)
                {
                    __retval = Module1.OffsetWireConstruct(__allocated);
                    __allocationSuccess = true;
                }
                else
                {
                    __retval = null;
                    __allocationSuccess = true;
                }
            }
            finally
            {
                if (!__allocationSuccess)
                {
                    Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>) (&Module1.OffsetWireDelete), (void*) __allocated);
                }
            }

            global::NCollection_BaseList* arg1 = _NativeInstance;
            global::BRepFill_OffsetWire* arg2 = @theItem.NativeInstance;
            // Mirror of InsertBefore on the other side of theIter's position, returning a copy in
            // the same way.
            global::BRepFill_OffsetWire* __ret = Module1.ListInsertAfter((NativeOffsetWireList*) arg1, arg2, theIter.NativeInstance);
            Module1.OffsetWireAssign(__retval, __ret);
            GC.KeepAlive(this);
            return __retval != null ? new BRepFill_OffsetWire(__retval) : null;
        }

        public unsafe void Reverse()
        {
            // Reverses the node order in place through the base-list routine.
            Module1.BaseListReverse(_NativeInstance);
            GC.KeepAlive(this);
        }

        public unsafe IEnumerator<BRepFill_OffsetWire> GetEnumerator()
        {
            // Fills the 8-byte iterator by hand. The first word is the list's first node, read
            // from byte offset 8 of the list. The second word, the previous node, starts at 0.
            NativeOffsetWireListIterator* iter0imp = (NativeOffsetWireListIterator*) Module1.@new(8u);
            bool __allocationSuccess = false;
            NativeOffsetWireListIterator* iter0;
            try
            {
                if (iter0imp != null)
                {
                    *(int*) iter0imp = *(int*) ((IntPtr) (void*) _NativeInstance + 8);
                    *(int*) ((IntPtr) (void*) iter0imp + 4) = 0;
                    iter0 = iter0imp;
                    __allocationSuccess = true;
                }
                else
                {
                    iter0 = null;
                    __allocationSuccess = true;
                }
            }
            finally
            {
                // Frees the raw block only if the guarded section fails. Otherwise the Iterator
                // below owns it (deleteOnFinalize true) and frees it on disposal.
                if (!__allocationSuccess)
                {
                    Module1.delete((void*) iter0imp, 8u);
                }
            }

            // For an empty list the first word is 0, so the first MoveNext returns false.
            var __iter0 = new BRepFill_ListOfOffsetWire.Iterator(iter0, true);
            GC.KeepAlive(this);
            return __iter0;
        }

        public unsafe IEnumerator GetEnumerator2()
        {
            // Builds the same iterator as GetEnumerator, typed as the non-generic IEnumerator.
            NativeOffsetWireListIterator* iter0imp = (NativeOffsetWireListIterator*) Module1.@new(8u);
            bool __allocationSuccess = false;
            NativeOffsetWireListIterator* iter0;
            try
            {
                if (iter0imp != null)
                {
                    *(int*) iter0imp = *(int*) ((IntPtr) (void*) _NativeInstance + 8);
                    *(int*) ((IntPtr) (void*) iter0imp + 4) = 0;
                    iter0 = iter0imp;
                    __allocationSuccess = true;
                }
                else
                {
                    iter0 = null;
                    __allocationSuccess = true;
                }
            }
            finally
            {
                if (!__allocationSuccess)
                {
                    Module1.delete((void*) iter0imp, 8u);
                }
            }

            var __iter0 = new BRepFill_ListOfOffsetWire.Iterator(iter0, true);
            GC.KeepAlive(this);
            return __iter0;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            // Non-generic enumeration goes through GetEnumerator2.
            return GetEnumerator2();
        }

        // Declaration of BRepFill_ListOfOffsetWire::Iterator
        public sealed partial class Iterator : OffsetWireEnumeratorBase
        {
            /// <summary>
            /// A copy of the current item, as ChangeValue gives it.
            /// </summary>
            public sealed override BRepFill_OffsetWire Value()
            {
                return ChangeValue();
            }

            /// <summary>
            /// Moves to the next node: the current node (first word) becomes the previous one (second
            /// word) and the current word takes that node's next link.
            /// </summary>
            public sealed override unsafe void Next()
            {
                int* __it = (int*)_NativeInstance;
                // The current node must be saved as the previous one before the next line
                // overwrites it; swapping the two lines would lose it.
                __it[1] = __it[0];
                __it[0] = *(int*)(nint)__it[0];
                GC.KeepAlive(this);
            }


            /// <summary>
            /// Borrows the native iterator block; disposal does not free it.
            /// </summary>
            public unsafe Iterator(NativeOffsetWireListIterator* nativeInstance) : base(nativeInstance, false)
            {
            }

            public unsafe Iterator(NativeOffsetWireListIterator* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
            {
            }

            public unsafe NativeOffsetWireListIterator* NativeInstance
            {
                get
                {
                    return _NativeInstance;
                }
            }

            [return: MarshalAs(UnmanagedType.U1)]
            public sealed override unsafe bool More()
            {
                bool __ret;
                // A zero current-node word means there is no current element.
                if (*(int*) _NativeInstance != 0)
                {
                    __ret = true;
                }
                else
                {
                    __ret = false;
                }

                GC.KeepAlive(this);
                return __ret;
            }

            public unsafe BRepFill_OffsetWire ChangeValue()
            {
                global::BRepFill_OffsetWire* __retval;
                // Makes a new 408-byte offset wire to receive a copy, with the same cleanup and
                // null handling as the list methods.
                global::BRepFill_OffsetWire* __allocated = (global::BRepFill_OffsetWire*) Module1.Allocate(408u);
                bool __allocationSuccess = false;
                try
                {
                    if (__allocated != null)
                    {
                        __retval = Module1.OffsetWireConstruct(__allocated);
                        __allocationSuccess = true;
                    }
                    else
                    {
                        __retval = null;
                        __allocationSuccess = true;
                    }
                }
                finally
                {
                    if (!__allocationSuccess)
                    {
                        Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>) (&Module1.OffsetWireDelete), (void*) __allocated);
                    }
                }

                // The element sits 8 bytes past the start of the current node, whose first word
                // holds the next-node link that Next follows.
                global::BRepFill_OffsetWire* arg0 = (global::BRepFill_OffsetWire*) (*(int*) _NativeInstance + 8);
                Module1.OffsetWireAssign(__retval, arg0);
                GC.KeepAlive(this);
                return __retval != null ? new BRepFill_OffsetWire(__retval) : null;
            }
        }
    }
}
