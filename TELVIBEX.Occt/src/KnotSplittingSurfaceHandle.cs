/*
 * Lifetime base for a native GeomConvert_BSplineSurfaceKnotSplitting pointer. Dispose or the
 * finalizer calls Dispose_internal_impl, which deletes only for owning wrappers and then clears
 * the pointer. Its DeleteInstance makes a single Module1 call.
 */
using System;

namespace TELVIBEX.Occt
{
    unsafe public abstract class KnotSplittingSurfaceHandle : IDisposable
    {
        public enum InitMode
        {
            Uninitialized = 0,
        }

        /// <summary>
        /// Null both before a pointer is supplied and after disposal; subclasses pass it to Module1
        /// calls.
        /// </summary>
        protected global::GeomConvert_BSplineSurfaceKnotSplitting* _NativeInstance;
        protected bool _DeleteOnFinalize;

        protected virtual void DeleteInstance()
        {
            var __native__this = _NativeInstance;
            if (__native__this != null)
            {
                global::GeomConvert_BSplineSurfaceKnotSplitting* __native = __native__this;
                // Only Module1.ugb is called, with the object and the constant 1u; no separate
                // Module1.aiop call follows here.
                Module1.ugb(__native, 1u);
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// The flag is stored as given. Pass false when the native object is owned elsewhere, so
        /// disposal leaves it alone.
        /// </summary>
        public KnotSplittingSurfaceHandle(global::GeomConvert_BSplineSurfaceKnotSplitting* instance, bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;

            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public KnotSplittingSurfaceHandle(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~KnotSplittingSurfaceHandle()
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

            // True for a wrapper built with InitMode or one already disposed.
            return this == null || _NativeInstance == null;
        }

        public override bool Equals(object obj)
        {

            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((KnotSplittingSurfaceHandle)obj)._NativeInstance;
            }

            return false;
        }

        public override int GetHashCode()
        {
            return (int)_NativeInstance;
        }
        /// <summary>
        /// The finalizer bypasses this method and calls Dispose_internal directly, so an override
        /// here affects only explicit Dispose.
        /// </summary>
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
