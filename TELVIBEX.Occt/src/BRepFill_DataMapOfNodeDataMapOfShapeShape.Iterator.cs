/*
 * Wraps a raw native map-iterator pointer together with a flag that decides whether releasing the
 * wrapper frees it. Dispose and the finalizer both reach ReleaseNativeInstance through
 * Dispose(bool). ReleaseNativeInstance calls DeleteInstance only while the flag is set and then
 * clears the pointer, so a repeat release does nothing. Equals and GetHashCode both go by the
 * pointer value.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace TELVIBEX.Occt
{
    public abstract class NativeDataMapIteratorBase2 : IDisposable
    {
        protected unsafe NativeDataMap.Iterator* _NativeInstance;

        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Passes the iterator and 16 to Module1.@delete, then nulls the field; a null pointer
        /// skips the call.
        /// </summary>
        protected unsafe virtual void DeleteInstance()
        {
            NativeDataMap.Iterator* ptr = _NativeInstance;
            if (ptr != null)
            {
                Module1.@delete(ptr, 16u);
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// The defaults written first are overwritten by the arguments; with deleteOnFinalize
        /// false, releasing the wrapper does not delete instance.
        /// </summary>
        public unsafe NativeDataMapIteratorBase2(NativeDataMap.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public unsafe NativeDataMapIteratorBase2(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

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

        /// <summary>
        /// True for any null pointer: after Dispose, but also after the InitMode constructor or a
        /// null argument.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            return _NativeInstance == null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeDataMapIteratorBase2)obj)._NativeInstance;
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

        /// <summary>
        /// KeepAlive holds the wrapper reachable until SuppressFinalize is done, so the finalizer
        /// cannot run during this call.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~NativeDataMapIteratorBase2()
        {
            Dispose(false);
        }

        public enum InitMode
        {
            Uninitialized = 0
        }
    }
}
