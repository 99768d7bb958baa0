/*
 * Manages the lifetime of a native GeomConvert_BSplineCurveToBezierCurve for the sealed wrapper
 * that derives from it. The deleteOnFinalize flag set at construction decides whether disposal
 * runs DeleteInstance or merely forgets the pointer. An explicit Dispose suppresses the finalizer,
 * so the release happens once.
 */
using System;

namespace TELVIBEX.Occt
{
    unsafe public abstract class BezierConversionCurveHandle : IDisposable
    {
        public enum InitMode
        {
            Uninitialized = 0,
        }

        protected global::GeomConvert_BSplineCurveToBezierCurve* _NativeInstance;
        protected bool _DeleteOnFinalize;

        protected virtual void DeleteInstance()
        {
            var __native__this = _NativeInstance;
            if (__native__this != null)
            {
                global::GeomConvert_BSplineCurveToBezierCurve* __native = __native__this;
                // The object is handed to Module1.myj as a CurveHandleStorage pointer before
                // Module1.aiop receives it.
                Module1.myj((opencascade.CurveHandleStorage*)__native);
                Module1.aiop(__native);
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// With deleteOnFinalize false, as for a wrapper over storage it does not own, disposal
        /// leaves the native object untouched and only sets _NativeInstance to null.
        /// </summary>
        public BezierConversionCurveHandle(global::GeomConvert_BSplineCurveToBezierCurve* instance, bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;

            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public BezierConversionCurveHandle(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~BezierConversionCurveHandle()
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

        /// <summary>
        /// Compares native addresses, so two separate managed wrappers over the same object are
        /// equal. GetHashCode uses that same address cast to int, which keeps equal wrappers in one
        /// bucket.
        /// </summary>
        public override bool Equals(object obj)
        {

            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((BezierConversionCurveHandle)obj)._NativeInstance;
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
