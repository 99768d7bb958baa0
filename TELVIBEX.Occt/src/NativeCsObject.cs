/*
 * Wraps one native Extrema_ExtCS pointer and frees it at most once, through Dispose or the
 * finalizer. Both go through Dispose(bool) to ReleaseInstance, which calls DeleteInstance only for
 * an owned pointer and then nulls the field, the state IsDisposed checks.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract unsafe class NativeCsObject : IDisposable
    {
        protected global::Extrema_ExtCS* _NativeInstance;
        /// <summary>
        /// When false, release just drops the pointer and leaves the native object to its other
        /// holder.
        /// </summary>
        protected bool _DeleteOnFinalize;

        public NativeCsObject(global::Extrema_ExtCS* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Starts with no native object, so IsDisposed is true at once and release does nothing.
        /// </summary>
        public NativeCsObject(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~NativeCsObject()
        {
            Dispose(false);
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }

        protected virtual void DeleteInstance()
        {
            global::Extrema_ExtCS* instance = _NativeInstance;
            if (instance != null)
            {
                // The pointer is passed to two native calls in this order before the field is
                // cleared.
                Module1.rho(instance);
                Module1.aiop((void*)instance);
                _NativeInstance = null;
            }
        }

        private void ReleaseInstance()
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

        public override bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                // Equality is identity of the native pointer; null or an unrelated type gives
                // false.
                return _NativeInstance == ((NativeCsObject)obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return (int)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
