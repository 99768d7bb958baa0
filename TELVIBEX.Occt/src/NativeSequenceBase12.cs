/*
 * Wraps a native NativeSequence2 pointer in a disposable managed object that can own it. Disposal
 * and finalization both end in ReleaseNativeInstance, which frees the native sequence through
 * DeleteInstance only when _DeleteOnFinalize is set, then sets the pointer to null. Equality and
 * hash code depend only on which native sequence is wrapped.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract partial class NativeSequenceBase12 : System.IDisposable
    {
        /// <summary>
        /// No native sequence is attached yet, so IsDisposed returns true for this object.
        /// </summary>
        public unsafe NativeSequenceBase12(NativeSequenceBase12.InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
        protected unsafe NativeSequence2* _NativeInstance;
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// When deleteOnFinalize is false the caller keeps ownership, and releasing this wrapper
        /// only drops the pointer.
        /// </summary>
        public unsafe NativeSequenceBase12(NativeSequence2* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        ~NativeSequenceBase12()
        {
            Dispose(false);
        }

        /// <summary>
        /// Nulling the field after the optional delete makes repeated releases harmless.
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
            // Rejects null and any object whose type is not this runtime type or derived from it.
            if (!GetType().IsInstanceOfType(obj))
                return false;
            var instance = (NativeSequenceBase12)obj;
            var __ret = _NativeInstance == instance._NativeInstance;
            GC.KeepAlive(this);
            GC.KeepAlive(obj);
            return __ret;
        }

        public override unsafe int GetHashCode()
        {
            // The hash is the pointer converted to int, consistent with pointer-based Equals.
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
            // Prevents the finalizer from calling Dispose(false) after an explicit Dispose.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        public enum InitMode
        {
            Uninitialized
        }
    }
}
