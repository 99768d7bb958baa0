/*
 * Wraps a native GeomConvert_BSplineSurfaceToBezierSurface pointer with a release-once scheme. The
 * pointer is kept private protected and the pointer constructor is internal, so only derived types
 * inside this assembly can set or read it. Dispose and the finalizer both funnel into
 * Dispose_internal_impl.
 */
using System;

namespace TELVIBEX.Occt
{
    unsafe public abstract class BezierSurfaceConversionHandle : IDisposable
    {
        public enum InitMode
        {
            Uninitialized = 0,
        }

        private protected global::GeomConvert_BSplineSurfaceToBezierSurface* _NativeInstance;
        protected bool _DeleteOnFinalize;

        protected virtual void DeleteInstance()
        {
            var __native__this = _NativeInstance;
            if (__native__this != null)
            {
                global::GeomConvert_BSplineSurfaceToBezierSurface* __native = __native__this;
                // Module1.mxr gets the object's own address cast to SharedHandle*, and
                // Module1.aiop gets the same address next.
                Module1.mxr((opencascade.SharedHandle*)__native);
                Module1.aiop(__native);
                _NativeInstance = null;
            }
        }

        internal BezierSurfaceConversionHandle(global::GeomConvert_BSplineSurfaceToBezierSurface* instance, bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;

            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Public, unlike the pointer constructor, but it leaves _NativeInstance null, so code
        /// outside the assembly can only build an already-disposed wrapper.
        /// </summary>
        public BezierSurfaceConversionHandle(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~BezierSurfaceConversionHandle()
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
                return _NativeInstance == ((BezierSurfaceConversionHandle)obj)._NativeInstance;
            }

            return false;
        }

        public override int GetHashCode()
        {
            return (int)_NativeInstance;
        }
        /// <summary>
        /// disposing is true when this is called from Dispose; the finalizer never calls this
        /// method and goes straight to Dispose_internal. Both branches run Dispose_internal_impl,
        /// so the flag changes nothing in what gets released.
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
