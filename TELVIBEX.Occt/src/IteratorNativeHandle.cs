/*
 * Base for map iterator wrappers. It keeps a native iterator pointer and an ownership flag, and
 * releases the pointer at most once, from Dispose or from the finalizer. Release runs
 * DeleteInstance only for owned pointers, then clears the field, so IsDisposed becomes true and
 * later calls do nothing. Equals and GetHashCode work on the pointer, so wrappers over one native
 * iterator compare equal.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract unsafe class IteratorNativeHandle : IDisposable
    {
        public enum InitMode
        {
            Uninitialized = 0
        }

        protected NativeDataMap3.Iterator* _NativeInstance;
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Passes the pointer to Module1.delete and then clears the field. A null pointer is
        /// skipped, so a second call does nothing.
        /// </summary>
        protected virtual void DeleteInstance()
        {
            var instance = _NativeInstance;
            if (instance != null)
            {
                Module1.delete((void*) instance, 16u);
                _NativeInstance = null;
            }
        }

        public IteratorNativeHandle(NativeDataMap3.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;

            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Starts empty, so IsDisposed is true until a pointer is set.
        /// </summary>
        public IteratorNativeHandle(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~IteratorNativeHandle()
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
                return _NativeInstance == ((IteratorNativeHandle) obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return (int) _NativeInstance;
        }

        /// <summary>
        /// The disposing flag is ignored, so Dispose and the finalizer release in the same way.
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
