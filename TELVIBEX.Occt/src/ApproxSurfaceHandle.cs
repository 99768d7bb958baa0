/*
 * Holds a pointer to a native GeomConvert_ApproxSurface and releases it at most once, from Dispose
 * or from the finalizer. Both routes end in Dispose_internal_impl, which calls DeleteInstance only
 * when _DeleteOnFinalize is set and then nulls _NativeInstance. That null pointer is the disposed
 * state IsDisposed reports, so later calls do nothing.
 */
using System;

namespace TELVIBEX.Occt
{
    unsafe public abstract class ApproxSurfaceHandle : IDisposable
    {
        public enum InitMode
        {
            Uninitialized = 0,
        }

        protected global::GeomConvert_ApproxSurface* _NativeInstance;
        /// <summary>
        /// True means this wrapper deletes the native object on disposal; false means it only drops
        /// the pointer.
        /// </summary>
        protected bool _DeleteOnFinalize;

        protected virtual void DeleteInstance()
        {
            var __native__this = _NativeInstance;
            if (__native__this != null)
            {
                global::GeomConvert_ApproxSurface* __native = __native__this;
                // Module1.mxr receives the member at byte offset 4, and Module1.aiop then receives
                // the whole object. Nulling the field afterwards keeps a repeated call from
                // touching it again.
                Module1.mxr((opencascade.SharedHandle*)((byte*)__native + 4));
                Module1.aiop(__native);
                _NativeInstance = null;
            }
        }

        public ApproxSurfaceHandle(global::GeomConvert_ApproxSurface* instance, bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;

            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Creates a wrapper with no native object, so IsDisposed is true at once and disposal does
        /// nothing.
        /// </summary>
        public ApproxSurfaceHandle(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~ApproxSurfaceHandle()
        {

            Dispose_internal();
        }

        private void Dispose_internal()
        {
            Dispose_internal_impl();
        }

        private void Dispose_internal_impl()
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

        public bool IsDisposed()
        {

            return this == null || _NativeInstance == null;
        }

        public override bool Equals(object obj)
        {

            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((ApproxSurfaceHandle)obj)._NativeInstance;
            }

            return false;
        }

        public override int GetHashCode()
        {
            return (int)_NativeInstance;
        }
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Dispose_internal_impl();
                return;
            }

            try
            {
                Dispose_internal_impl();
            }
            finally
            {
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
