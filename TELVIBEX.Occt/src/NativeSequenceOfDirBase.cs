/*
 * Holds a pointer to a native NativeSequenceOfDir together with a flag saying whether this wrapper
 * owns it. Explicit Dispose and the finalizer share one release path. That path calls
 * DeleteInstance only for owned sequences and always clears the pointer, after which IsDisposed
 * returns true. Equality and hashing use the native address.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract partial class NativeSequenceOfDirBase : System.IDisposable
    {
        /// <summary>
        /// Creates a wrapper with a null pointer; IsDisposed stays true until a subclass attaches a
        /// sequence.
        /// </summary>
        public unsafe NativeSequenceOfDirBase(NativeSequenceOfDirBase.InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
        protected unsafe NativeSequenceOfDir* _NativeInstance;
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Ownership ends up as the caller chose: the default of true is replaced by
        /// deleteOnFinalize.
        /// </summary>
        public unsafe NativeSequenceOfDirBase(NativeSequenceOfDir* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        ~NativeSequenceOfDirBase()
        {
            Dispose(false);
        }

        /// <summary>
        /// Clearing the field guarantees that DeleteInstance runs at most once per attached
        /// pointer.
        /// </summary>
        private unsafe void ReleaseNativeInstance()
        {
            if (_NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                    DeleteInstance();
                _NativeInstance = null;
            }
        }

        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            return this == null || _NativeInstance == null;
        }

        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            // Null, or an object not of this runtime type or a subtype, yields false.
            if (!GetType().IsInstanceOfType(obj))
                return false;
            var instance = (NativeSequenceOfDirBase)obj;
            var __ret = _NativeInstance == instance._NativeInstance;
            GC.KeepAlive(this);
            GC.KeepAlive(obj);
            return __ret;
        }

        public override unsafe int GetHashCode()
        {
            // Cast of the pointer to int, so equal wrappers hash alike.
            var __ret = (int)_NativeInstance;
            GC.KeepAlive(this);
            return __ret;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            // SuppressFinalize keeps the finalizer from running the release a second time.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        public enum InitMode
        {
            Uninitialized
        }
    }
}
