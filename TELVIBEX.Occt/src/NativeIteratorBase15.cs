/*
 * Base class for wrappers around a native data-map iterator. When the wrapper owns the 8-byte
 * block, its own DeleteInstance frees it on disposal or finalization. The pointer is nulled either
 * way, so disposal happens once. Equality and hashing go by pointer.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    // Declaration of NativeIteratorBase15
    [SuppressMessage("Microsoft.Design", "CA1049:TypesThatOwnNativeResourcesShouldBeDisposable")]
    public abstract class NativeIteratorBase15 : IDisposable
    {
        /// <summary>
        /// Native iterator pointer; null means disposed.
        /// </summary>
        protected unsafe NativeOrientedShapeDataMap.Iterator* _NativeInstance;
        /// <summary>
        /// When false, the block is borrowed and disposal only forgets it.
        /// </summary>
        protected bool _DeleteOnFinalize;

        protected virtual unsafe void DeleteInstance()
        {
            NativeOrientedShapeDataMap.Iterator* __old = _NativeInstance;
            if (__old != null)
            {
                // Frees the 8-byte iterator block and nulls the field, so a repeat call does
                // nothing.
                Module1.delete((void*) __old, 8u);
                _NativeInstance = null;
            }
        }

        public unsafe NativeIteratorBase15(NativeOrientedShapeDataMap.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        ~NativeIteratorBase15()
        {
            // Runs only if Dispose was never called.
            Dispose(false);
        }

        public unsafe void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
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
            // Equal when obj is an instance of this runtime type and points at the same native
            // iterator.
            if (GetType().IsInstanceOfType(obj))
            {
                var inst = (NativeIteratorBase15) obj;
                bool __ret = _NativeInstance == inst._NativeInstance;
                GC.KeepAlive(this);
                return __ret;
            }

            return false;
        }

        public override unsafe int GetHashCode()
        {
            // Pointer hash that matches Equals; 0 once disposed.
            return (int) _NativeInstance;
        }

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
            // The pointer is cleared even for a borrowed iterator, which makes IsDisposed true
            // afterwards.
            if (this != null && _NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }

                _NativeInstance = null;
            }
        }

        protected enum InitMode
        {
            Uninitialized = 0
        }
    }
}
