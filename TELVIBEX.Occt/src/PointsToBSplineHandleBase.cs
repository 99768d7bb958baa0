/*
 * Defines the disposable handle base for a native points-to-BSpline object, using the same
 * ownership flag and release path as the other handle bases. Its DeleteInstance destroys a
 * CurveHandleStorage held 4 bytes into the native object, then frees the whole block, and it runs
 * only when the wrapper owns the object.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security;

namespace TELVIBEX.Occt {
    public abstract class PointsToBSplineHandleBase
        : System.IDisposable {

        protected unsafe global::GeomAPI_PointsToBSpline* _NativeInstance;
        protected bool _DeleteOnFinalize;

        protected virtual unsafe void DeleteInstance() {

            var handle0 = _NativeInstance;

            if (handle0 != null) {
                var h0 = handle0;

                // Uses a 4-byte offset, unlike the 8 used by the extrema wrappers. It has to match
                // where the native object stores this curve handle.
                var ptr1 = (opencascade.CurveHandleStorage*)((byte*)h0 + 4);

                NativeMethods.DestroyCurveHandle(ptr1);

                NativeMethods.OperatorDelete(handle0);

                _NativeInstance = null;

            }


        }

        /// <summary>
        /// With deleteOnFinalize false, release only clears the pointer.
        /// </summary>
        public unsafe PointsToBSplineHandleBase(global::GeomAPI_PointsToBSpline* instance, bool deleteOnFinalize) {

            _NativeInstance = null;
            _DeleteOnFinalize = true;

            _NativeInstance = instance;

            _DeleteOnFinalize = deleteOnFinalize;

        }

        public enum InitMode {

            Uninitialized,

        }

        public unsafe PointsToBSplineHandleBase(PointsToBSplineHandleBase.InitMode init) {

            _NativeInstance = null;
            _DeleteOnFinalize = true;

        }

        ~PointsToBSplineHandleBase() {
            Dispose(false);
        }

        private unsafe void ReleaseNative() {

            // Frees the object only when owned, then clears the pointer in all cases.
            if (this != null && _NativeInstance != null) {
                if (_DeleteOnFinalize) {
                    DeleteInstance();
                }

                _NativeInstance = null;

            }

        }

        public unsafe bool IsDisposed() {

            if (this != null && _NativeInstance != null) {

            } else {
                return true;
            }

            return false;

        }

        /// <summary>
        /// Equal when both wrappers hold the same native address.
        /// </summary>
        public override unsafe bool Equals(object obj) {

            if (this.GetType().IsInstanceOfType(obj)) {
                System.GC.KeepAlive(this);

                var other = (PointsToBSplineHandleBase)(obj);

                bool ret_cs;
                ret_cs = _NativeInstance == other._NativeInstance;

                return ret_cs;
            }

            return false;

        }

        public override unsafe int GetHashCode() {

            var ret_cs = (int)_NativeInstance;

            return ret_cs;

        }

        protected virtual void Dispose(bool disposing) {
            if (disposing) {

                ReleaseNative();

            } else {
                ReleaseNative();
            }

        }

        /// <summary>
        /// Repeated calls do nothing, because the pointer is null after the first one.
        /// </summary>
        public void Dispose() {

            Dispose(true);
            System.GC.SuppressFinalize(this);

            System.GC.KeepAlive(this);

        }

    }

}
