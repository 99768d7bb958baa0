/*
 * Base for the entity-owner list iterator wrapper. It owns or borrows a native iterator pointer
 * according to the flag passed at construction. Dispose and the finalizer share one release path,
 * which calls DeleteInstance for owned pointers and always nulls the field, so releasing twice has
 * no further effect. Equality and hash code are derived from the pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract unsafe class NListIteratorNativeHandle : IDisposable
    {
        public enum InitMode
        {
            Uninitialized = 0
        }

        protected NativeEntityOwnerListIterator* _NativeInstance;
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Passes the pointer to Module1.delete and nulls the field. When the pointer is already
        /// null, nothing is called.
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

        public NListIteratorNativeHandle(NativeEntityOwnerListIterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;

            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Creates a handle with no pointer, which IsDisposed reports as true.
        /// </summary>
        public NListIteratorNativeHandle(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~NListIteratorNativeHandle()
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
                return _NativeInstance == ((NListIteratorNativeHandle) obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return (int) _NativeInstance;
        }

        /// <summary>
        /// The flag is ignored, so explicit Dispose and finalization do the same work.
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
