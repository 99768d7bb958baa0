/*
 * Keeps a native GeomConvert_BSplineCurveKnotSplitting alive for as long as its managed wrapper
 * needs it and frees it once. Ownership is fixed at construction by deleteOnFinalize: owning
 * wrappers run DeleteInstance on disposal, while borrowing ones only drop the pointer. In both
 * cases the null pointer left behind makes later disposal a no-op.
 */
using System;

namespace TELVIBEX.Occt
{
    unsafe public abstract class KnotSplittingCurveHandle : IDisposable
    {
        public enum InitMode
        {
            Uninitialized = 0,
        }

        protected global::GeomConvert_BSplineCurveKnotSplitting* _NativeInstance;
        protected bool _DeleteOnFinalize;

        protected virtual void DeleteInstance()
        {
            var __native__this = _NativeInstance;
            if (__native__this != null)
            {
                global::GeomConvert_BSplineCurveKnotSplitting* __native = __native__this;
                // Module1.lmb is given the object as a KnotSplitData pointer, then Module1.aiop is
                // given the object itself.
                Module1.lmb((opencascade.KnotSplitData*)__native);
                Module1.aiop(__native);
                _NativeInstance = null;
            }
        }

        public KnotSplittingCurveHandle(global::GeomConvert_BSplineCurveKnotSplitting* instance, bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;

            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Starts empty but marked owning, so if a derived class later stores a pointer, disposal
        /// will delete it.
        /// </summary>
        public KnotSplittingCurveHandle(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~KnotSplittingCurveHandle()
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
        /// IsInstanceOfType on this object's runtime type accepts that type and its subclasses and
        /// rejects null, so Equals(null) is false.
        /// </summary>
        public override bool Equals(object obj)
        {

            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((KnotSplittingCurveHandle)obj)._NativeInstance;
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
            // Without this, the finalizer would still run later, though it would find the pointer
            // null and do nothing.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
