/*
 * Base class for wrappers around a native collection pointer. It stores the pointer and an
 * ownership flag. Dispose and the finalizer both null the pointer and call DeleteInstance only
 * when the wrapper owns it, so disposing twice does nothing. Equality and hashing go by native
 * pointer identity.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    // Declaration of NativeCollectionHandleBase
    [SuppressMessage("Microsoft.Design", "CA1049:TypesThatOwnNativeResourcesShouldBeDisposable")]
    public abstract partial class NativeCollectionHandleBase : IDisposable
    {
        /// <summary>
        /// Native collection pointer; null means disposed or never set.
        /// </summary>
        protected unsafe NativeCollectionStorage* _NativeInstance;
        /// <summary>
        /// Decides whether disposal frees the native collection or only forgets it.
        /// </summary>
        protected bool _DeleteOnFinalize;

        public unsafe NativeCollectionHandleBase(NativeCollectionStorage* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Leaves no native instance, so IsDisposed reports true. The InitMode value is not read.
        /// </summary>
        public unsafe NativeCollectionHandleBase(NativeCollectionHandleBase.InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        public unsafe void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~NativeCollectionHandleBase()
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
            // Equal means same native pointer, with obj an instance of this runtime type, so the
            // comparison is not symmetric across subclasses.
            if (GetType().IsInstanceOfType(obj))
            {
                var inst = (NativeCollectionHandleBase) obj;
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
            // Nulls the pointer whether or not the wrapper owned it, so a later Dispose or the
            // finalizer does nothing.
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
