/*
 * Base for wrappers over a native GeomConvert_CurveToAnaCurve, releasing it at most once from
 * either Dispose or the finalizer. Derived code uses _NativeInstance directly, and disposal sets
 * it to null, so calls on the derived wrapper belong before Dispose.
 */
using System;

namespace TELVIBEX.Occt
{
    unsafe public abstract class CurveAnaConversionHandle : IDisposable
    {
        public enum InitMode
        {
            Uninitialized = 0,
        }

        protected global::GeomConvert_CurveToAnaCurve* _NativeInstance;
        protected bool _DeleteOnFinalize;

        protected virtual void DeleteInstance()
        {
            var __native__this = _NativeInstance;
            if (__native__this != null)
            {
                global::GeomConvert_CurveToAnaCurve* __native = __native__this;
                // Module1.llp receives the object cast to tu before Module1.aiop receives it, and
                // the field is cleared after both.
                Module1.llp((opencascade.tu*)__native);
                Module1.aiop(__native);
                _NativeInstance = null;
            }
        }

        public CurveAnaConversionHandle(global::GeomConvert_CurveToAnaCurve* instance, bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;

            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// InitMode only selects this overload; its value is not read.
        /// </summary>
        public CurveAnaConversionHandle(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~CurveAnaConversionHandle()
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
                return _NativeInstance == ((CurveAnaConversionHandle)obj)._NativeInstance;
            }

            return false;
        }

        public override int GetHashCode()
        {
            return (int)_NativeInstance;
        }
        /// <summary>
        /// Both values of disposing lead to one Dispose_internal_impl call, so the flag does not
        /// change what is released.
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
        /// <summary>
        /// After an explicit Dispose the finalizer is suppressed, so an owning wrapper's native
        /// object is released here and never again.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
