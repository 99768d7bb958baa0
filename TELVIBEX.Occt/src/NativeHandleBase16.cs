/*
 * Base class for wrappers around a native oriented-shape data map pointer. It stores the pointer
 * and an ownership flag. Disposal and finalization call DeleteInstance only when the wrapper owns
 * the map, then null the pointer so further disposal does nothing. Equality and hashing use the
 * pointer.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    // Declaration of NativeHandleBase16
    public abstract partial class NativeHandleBase16 : IDisposable
    {
        /// <summary>
        /// Chains to the InitMode constructor, leaving no native map, so IsDisposed is true.
        /// </summary>
        protected NativeHandleBase16() : this(NativeHandleBase16.InitMode.Uninitialized) { }

        /// <summary>
        /// Native map pointer; null means disposed or never set.
        /// </summary>
        protected unsafe NativeOrientedShapeDataMap* _NativeInstance;
        protected bool _DeleteOnFinalize;

        public unsafe NativeHandleBase16(NativeOrientedShapeDataMap* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public unsafe NativeHandleBase16(NativeHandleBase16.InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        public unsafe void Dispose()
        {
            // Explicit disposal; the finalizer is then suppressed because the native map is
            // already handled.
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~NativeHandleBase16()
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
            // Equal when obj is an instance of this runtime type and holds the same native map
            // pointer.
            if (GetType().IsInstanceOfType(obj))
            {
                var inst = (NativeHandleBase16) obj;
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
            // Nulls the pointer even when the map was borrowed, so repeated disposal is harmless.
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
}
