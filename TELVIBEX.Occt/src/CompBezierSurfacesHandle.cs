/*
 * Lifetime base for a native GeomConvert_CompBezierSurfacesToBSplineSurface pointer. Its only
 * constructor takes that pointer and an ownership flag. InitMode is protected and no constructor
 * uses it, so each instance starts with the pointer it was given, and a null one counts as
 * disposed from the start.
 */
using System;

namespace TELVIBEX.Occt
{
    unsafe public abstract class CompBezierSurfacesHandle : IDisposable
    {
        protected enum InitMode
        {
            Uninitialized = 0,
        }

        protected global::GeomConvert_CompBezierSurfacesToBSplineSurface* _NativeInstance;
        protected bool _DeleteOnFinalize;

        protected virtual void DeleteInstance()
        {
            var __native__this = _NativeInstance;
            if (__native__this != null)
            {
                global::GeomConvert_CompBezierSurfacesToBSplineSurface* __native = __native__this;
                // Here the object goes to Module1.ugj and then to Module1.aiop, and the field is
                // cleared so that pair runs once.
                Module1.ugj(__native);
                Module1.aiop(__native);
                _NativeInstance = null;
            }
        }

        public CompBezierSurfacesHandle(global::GeomConvert_CompBezierSurfacesToBSplineSurface* instance, bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;

            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        ~CompBezierSurfacesHandle()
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

        /// <summary>
        /// A null _NativeInstance is the disposed marker, and Dispose_internal_impl sets it after
        /// any release.
        /// </summary>
        public bool IsDisposed()
        {

            return this == null || _NativeInstance == null;
        }

        public override bool Equals(object obj)
        {

            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((CompBezierSurfacesHandle)obj)._NativeInstance;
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
        /// <summary>
        /// For example, calling Dispose twice on an owning wrapper runs DeleteInstance once,
        /// because the second call finds _NativeInstance null. GC.KeepAlive holds the wrapper until
        /// SuppressFinalize has been recorded.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
