/*
 * Holds a native mutex-provider pointer and a flag choosing whether releasing the wrapper destroys
 * it. Releasing goes from Dispose or the finalizer through Dispose(bool) to ReleaseNativeInstance.
 * That method calls DeleteInstance only when the flag is set, and DeleteInstance makes two Module1
 * calls in a fixed order. Equality and hashing compare pointer values.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract class NativeMutexBase : IDisposable
    {
        protected unsafe global::TopTools_MutexForShapeProvider* _NativeInstance;

        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Runs Module1.aipv on the instance, then passes it with 32 to Module1.@delete and clears
        /// the field; a null pointer skips both calls.
        /// </summary>
        protected unsafe virtual void DeleteInstance()
        {
            global::TopTools_MutexForShapeProvider* ptr = _NativeInstance;
            if (ptr != null)
            {
                Module1.aipv(ptr);
                Module1.@delete(ptr, 32u);
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// The defaults are overwritten by the arguments; with false, releasing the wrapper leaves
        /// the native object in place.
        /// </summary>
        public unsafe NativeMutexBase(global::TopTools_MutexForShapeProvider* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public unsafe NativeMutexBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        /// <summary>
        /// The field becomes null whether or not DeleteInstance ran, so a repeat release finds
        /// nothing to do.
        /// </summary>
        private unsafe void ReleaseNativeInstance()
        {
            if (_NativeInstance != null)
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
            return _NativeInstance == null;
        }

        /// <summary>
        /// Matches only objects of this runtime type or a subtype that point to the same native
        /// instance.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeMutexBase)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            return (int)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The finalizer takes the same path as Dispose, so an owning wrapper that is never
        /// disposed still reaches DeleteInstance.
        /// </summary>
        ~NativeMutexBase()
        {
            Dispose(false);
        }

        public enum InitMode
        {
            Uninitialized = 0
        }
    }
}
