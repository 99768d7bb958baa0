/*
 * Ties the lifetime of a native GeomConvert_CompCurveToBSplineCurve to this managed object. The
 * pointer and the ownership flag come in through the constructor. Dispose and the finalizer each
 * route to Dispose_internal_impl, which releases through DeleteInstance only for owning wrappers
 * and then nulls the pointer.
 */
using System;

namespace TELVIBEX.Occt
{
    unsafe public abstract class CompCurveHandle : IDisposable
    {
        public enum InitMode
        {
            Uninitialized = 0,
        }

        protected global::GeomConvert_CompCurveToBSplineCurve* _NativeInstance;
        protected bool _DeleteOnFinalize;

        protected virtual void DeleteInstance()
        {
            var __native__this = _NativeInstance;
            if (__native__this != null)
            {
                global::GeomConvert_CompCurveToBSplineCurve* __native = __native__this;
                // The object is passed as a CurveHandleStorage pointer to Module1.myj, then to
                // Module1.aiop.
                Module1.myj((opencascade.CurveHandleStorage*)__native);
                Module1.aiop(__native);
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// The fields first get their defaults and then the arguments. A null instance yields a
        /// wrapper that IsDisposed already reports as disposed.
        /// </summary>
        public CompCurveHandle(global::GeomConvert_CompCurveToBSplineCurve* instance, bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;

            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public CompCurveHandle(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        /// <summary>
        /// Runs only if Dispose was never called, since Dispose suppresses finalization. It reaches
        /// the same release path with the same ownership check.
        /// </summary>
        ~CompCurveHandle()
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
                return _NativeInstance == ((CompCurveHandle)obj)._NativeInstance;
            }

            return false;
        }

        /// <summary>
        /// Takes the native address as an int, matching Equals, which compares those addresses.
        /// </summary>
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
