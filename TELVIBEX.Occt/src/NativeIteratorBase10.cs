/*
 * Wraps a raw NativePPointSequence.Iterator pointer together with an ownership flag. Dispose and
 * the finalizer both go through SafeDispose, which frees the native iterator via DeleteInstance
 * only if the wrapper owns it. Equality and hashing compare and use the pointer itself.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
#pragma warning disable

namespace TELVIBEX.Occt
{
    public abstract class NativeIteratorBase10: IDisposable
    {
        protected unsafe global::NativePPointSequence.Iterator* _NativeInstance;

        protected bool _DeleteOnFinalize;

        protected virtual unsafe void DeleteInstance()
        {
            // Reads the field into a local and nulls the field after freeing, so a second call
            // finds null and frees nothing.
            var instance = _NativeInstance;
            if(instance != null)
            {
                Module1.delete(instance, 8u);
                _NativeInstance = null;
            }
        }

        public unsafe NativeIteratorBase10(global::NativePPointSequence.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;

            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Builds an empty wrapper with a null pointer and the owning flag set. The mode argument
        /// is not read.
        /// </summary>
        public unsafe NativeIteratorBase10(NativeIteratorBase10.InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        private unsafe void SafeDispose()
        {
            // Nulls the pointer whether or not it was owned, so later Dispose calls are no-ops and
            // IsDisposed turns true.
            if(this != null && _NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }

                _NativeInstance = null;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            return this == null || _NativeInstance == null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            // Null, or an object that is not of this wrapper's runtime type, compares unequal.
            // Otherwise the native addresses are compared.
            if(this.GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                unsafe { return _NativeInstance == ((NativeIteratorBase10)obj)._NativeInstance; }
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            // Truncates the address to 32 bits. Equal pointers give equal hashes, and a disposed
            // wrapper hashes to 0.
            unsafe { return (int)_NativeInstance; }
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            SafeDispose();
        }

        ~NativeIteratorBase10()
        {
            // Runs only when Dispose was never called, and frees the iterator only if the wrapper
            // still owns it.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        public enum InitMode
        {
            Uninitialized,
        };

    }
}
