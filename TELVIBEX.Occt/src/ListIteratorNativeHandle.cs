/*
 * Base for list iterator wrappers. It stores a native iterator pointer and an ownership flag.
 * Dispose and the finalizer both funnel into one release step, which deletes the iterator only
 * when the flag is set and then nulls the pointer. A second release finds IsDisposed true and
 * stops. Identity for Equals and GetHashCode comes from the pointer, not from the managed object.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract unsafe class ListIteratorNativeHandle : IDisposable
    {
        public enum InitMode
        {
            Uninitialized = 0
        }

        protected NativeListIterator* _NativeInstance;
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Passes the pointer to Module1.delete and clears it afterwards. A null pointer skips the
        /// call, so this may run twice.
        /// </summary>
        protected virtual void DeleteInstance()
        {
            var instance = _NativeInstance;
            if (instance != null)
            {
                Module1.delete((void*) instance, 8u);
                _NativeInstance = null;
            }
        }

        public ListIteratorNativeHandle(NativeListIterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;

            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Leaves the pointer null, so the handle reports as disposed until it is given a pointer.
        /// </summary>
        public ListIteratorNativeHandle(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~ListIteratorNativeHandle()
        {
            Dispose(false);
        }

        private void ReleaseNativeInstance()
        {
            if (!IsDisposed())
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDisposed()
        {
            return _NativeInstance == null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Equals(Object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((ListIteratorNativeHandle) obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return (int) _NativeInstance;
        }

        /// <summary>
        /// Ignores disposing, because both release paths free only native memory.
        /// </summary>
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
    }
}
