/*
 * Lets .NET code walk a native IntAna_ListOfCurve with foreach. GetEnumerator allocates an 8-byte
 * native cursor whose first word is the current node and whose second word is the previous node.
 * It seeds the current word from the list and wraps the cursor in an Iterator that owns it and
 * later deletes it. CurveIteratorBase maps MoveNext onto More and Next, and Iterator implements
 * those by reading and rewriting the cursor's two words. Value copies the current node's item into
 * a new native block that is handed to a new, owning IntAna_Curve.
 */
#pragma warning disable CS1591

namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.CompilerServices;

    public abstract class NativeIteratorBase11 : IDisposable
    {
        protected unsafe global::IntAna_ListNodeOfListOfCurve* _NativeInstance;

        /// <summary>
        /// True for cursors created by GetEnumerator, so disposing the iterator deletes its 8-byte
        /// block.
        /// </summary>
        protected bool _DeleteOnFinalize;

        protected unsafe virtual void DeleteInstance() {
            var native = _NativeInstance;
            if (native != null) {
                // The size 8 matches the 8-byte Module1.@new allocation in GetEnumerator, and the
                // two must stay paired.
                Module1.delete(native, 0x00000008);
                _NativeInstance = null;
            }
        }

        public unsafe NativeIteratorBase11(global::IntAna_ListNodeOfListOfCurve* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) {

            this._NativeInstance = null;
            this._DeleteOnFinalize = true;
            this._NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }

        public enum InitMode
        {
            Uninitialized,
        }

        public unsafe NativeIteratorBase11(InitMode init) {

            this._NativeInstance = null;
            this._DeleteOnFinalize = true;
        }

        ~NativeIteratorBase11() {
            Dispose(false);
        }

        private unsafe void _ReleaseUnmanagedResources() {
            int cVar0;
            if (((NativeIteratorBase11)this != (NativeIteratorBase11)null)
                && (_NativeInstance != null))
                cVar0 = 0;
            else
                cVar0 = 1;
            if ((byte)cVar0 == 0) {
                if (_DeleteOnFinalize) {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed() {
            int cVar0;
            if (((NativeIteratorBase11)this != (NativeIteratorBase11)null)
                && (_NativeInstance != null))
                cVar0 = 0;
            else
                cVar0 = 1;
            return ((byte)cVar0) != (0);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj) {
            if (base.GetType().IsInstanceOfType(obj)) {
                GC.KeepAlive(this);
                return ((byte)(((IntPtr)this._NativeInstance == (IntPtr)((NativeIteratorBase11)obj)._NativeInstance) ? 1 : 0)) != (0);
            }
            else
                return false;
        }

        public unsafe override int GetHashCode() {
            return (int)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) {
            _ReleaseUnmanagedResources();
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }

    public abstract class CurveIteratorBase : NativeIteratorBase11, global::System.Collections.Generic.IEnumerator<IntAna_Curve>
    {
        /// <summary>
        /// False until the first MoveNext, which must test the first node without advancing past
        /// it.
        /// </summary>
        private bool _Started;

        public abstract IntAna_Curve Value();

        [return: MarshalAs(UnmanagedType.U1)]
        public abstract bool More();

        public abstract void Next();

        public unsafe CurveIteratorBase(global::IntAna_ListNodeOfListOfCurve* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize) {
            // If initialization fails, the base is disposed so an owned native cursor is not
            // leaked.
            bool completedSuccessfully = false;
            try {
                this._Started = false;
                completedSuccessfully = true;
            }
            finally {
                if (false == completedSuccessfully) {
                    base.Dispose(true);
                }
            }
        }

        /// <summary>
        /// Trace for a list A, B: the first call leaves the cursor on A and More is true. The
        /// second call runs Next, moving to B. The third follows B's null next link, and More
        /// returns false. Past that point Next would read through a null current word, so stop
        /// calling once it returns false.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool MoveNext() {
            if (_Started) {
                Next();
            }
            _Started = true;
            return More();
        }

        public virtual void Reset() {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Each read calls Value, which makes a new native copy and a new owning wrapper, so
        /// reading Current twice in one step makes two copies.
        /// </summary>
        public virtual IntAna_Curve Current {
            get {
                return Value();
            }
        }

        object global::System.Collections.IEnumerator.Current {
            get {
                return Value();
            }
        }
    }

    public sealed partial class IntAna_ListOfCurve : NCollection_BaseList, global::System.Collections.Generic.IEnumerable<IntAna_Curve>
    {
        public unsafe global::IntAna_ListOfCurve* NativeInstance {
            get {
                return (global::IntAna_ListOfCurve*)_NativeInstance;
            }
        }

        public unsafe int Size() {
            // Size is read as a 32-bit int at byte offset 16 of the native list, not computed by
            // walking the nodes.
            int ret_val = *(int*)((IntPtr)this._NativeInstance + 16);
            GC.KeepAlive(this);
            return ret_val;
        }

        public unsafe void Reverse() {
            Module1.ListOfCurveReverse(_NativeInstance);
            GC.KeepAlive(this);
        }

        public unsafe global::System.Collections.Generic.IEnumerator<IntAna_Curve> GetEnumerator() {
            var nativeIterator = (global::IntAna_ListNodeOfListOfCurve*)Module1.@new(0x00000008);
            bool completedSuccessfully = false;
            global::IntAna_ListNodeOfListOfCurve* iterator = null;
            try {
                // The first word gets the list's 32-bit value at offset 8 as the starting node,
                // and the second word is zeroed to mean no previous node.
                if (nativeIterator != null) {
                    *(int*)nativeIterator = *(int*)((IntPtr)this._NativeInstance + 8);
                    *(int*)((IntPtr)nativeIterator + 4) = 0;
                    iterator = nativeIterator;
                }
                completedSuccessfully = true;
            }
            finally {
                // The fresh block is deleted here only if seeding throws; on success, ownership
                // passes to the Iterator below.
                if (false == completedSuccessfully) {
                    Module1.delete(nativeIterator, 0x00000008);
                }
            }
            // The pointer constructor gives the Iterator ownership, so disposing the enumerator,
            // as foreach does, deletes the cursor.
            var ret_val = new IntAna_ListOfCurve.Iterator(iterator);
            GC.KeepAlive(this);
            return ret_val;
        }

        /// <summary>
        /// Uses the same cursor setup as GetEnumerator, returned through the non-generic interface.
        /// </summary>
        public unsafe global::System.Collections.IEnumerator GetEnumerator2() {
            var nativeIterator = (global::IntAna_ListNodeOfListOfCurve*)Module1.@new(0x00000008);
            bool completedSuccessfully = false;
            global::IntAna_ListNodeOfListOfCurve* iterator = null;
            try {
                if (nativeIterator != null) {
                    *(int*)nativeIterator = *(int*)((IntPtr)this._NativeInstance + 8);
                    *(int*)((IntPtr)nativeIterator + 4) = 0;
                    iterator = nativeIterator;
                }
                completedSuccessfully = true;
            }
            finally {
                if (false == completedSuccessfully) {
                    Module1.delete(nativeIterator, 0x00000008);
                }
            }
            var ret_val = new IntAna_ListOfCurve.Iterator(iterator);
            GC.KeepAlive(this);
            return ret_val;
        }

        global::System.Collections.IEnumerator global::System.Collections.IEnumerable.GetEnumerator() {
            return this.GetEnumerator2();
        }

        public sealed partial class Iterator : CurveIteratorBase
        {
            /// <summary>
            /// Item of the current node, stored after the node's next link.
            /// It is copied into a new native block of its own, so the wrapper does not point into the list.
            /// </summary>
            public sealed override unsafe IntAna_Curve Value()
            {
                // The returned IntAna_Curve is built with the pointer constructor, so it owns the
                // copy and frees it independently of the list and the iterator.
                byte* __item = (byte*)*(uint*)_NativeInstance + 4;
                var __copy = (global::IntAna_Curve*)Module1.@new((uint)sizeof(global::IntAna_Curve));
                Buffer.MemoryCopy(__item, __copy, sizeof(global::IntAna_Curve), sizeof(global::IntAna_Curve));
                GC.KeepAlive(this);
                return new IntAna_Curve(__copy);
            }

            /// <summary>
            /// Moves to the next node: the current node (first word) becomes the previous one (second
            /// word) and the current word takes that node's next link.
            /// </summary>
            public sealed override unsafe void Next()
            {
                int* __it = (int*)_NativeInstance;
                // Order matters here: the current word is saved as the previous one before it is
                // overwritten by its node's next link.
                __it[1] = __it[0];
                __it[0] = *(int*)(nint)__it[0];
                GC.KeepAlive(this);
            }


            /// <summary>
            /// Borrows a cursor held elsewhere, so disposing this iterator leaves that memory
            /// alone.
            /// </summary>
            public unsafe Iterator(ref global::IntAna_ListNodeOfListOfCurve nativeInstance) : base((global::IntAna_ListNodeOfListOfCurve*)Unsafe.AsPointer(ref nativeInstance), false) {
            }

            public unsafe Iterator(global::IntAna_ListNodeOfListOfCurve* nativeInstance) : base(nativeInstance, true) {
            }

            public unsafe global::IntAna_ListNodeOfListOfCurve* NativeInstance {
                get {
                    return (global::IntAna_ListNodeOfListOfCurve*)_NativeInstance;
                }
            }

            [return: MarshalAs(UnmanagedType.U1)]
            public sealed override unsafe bool More() {
                int cVar0;
                // Tests only the current word, so More is false once Next has followed the last
                // node's null link.
                if (*(global::IntAna_ListNodeOfListOfCurve**)_NativeInstance == null)
                    cVar0 = 0;
                else
                    cVar0 = 1;
                GC.KeepAlive(this);
                return ((byte)cVar0) != (0);
            }
        }
    }
}
