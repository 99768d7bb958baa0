/*
 * Wraps a native interpolation object in a disposable handle with the same owning and non-owning
 * scheme as the other wrappers. Release destroys and frees the object only when the wrapper owns
 * it. Perform and IsDone pass straight to NativeMethods: Perform runs the native computation, and
 * IsDone returns whatever status the native side reports. Both keep the wrapper reachable until
 * the call returns.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security;

namespace TELVIBEX.Occt {
    public abstract class InterpolateHandleBase
        : System.IDisposable {

        protected unsafe global::GeomAPI_Interpolate* _NativeInstance;
        protected bool _DeleteOnFinalize;

        protected virtual unsafe void DeleteInstance() {

            var handle0 = _NativeInstance;

            if (handle0 != null) {
                var h0 = handle0;


                // DestroyInterpolate runs on the object before OperatorDelete releases its memory.
                NativeMethods.DestroyInterpolate(h0);

                NativeMethods.OperatorDelete(handle0);

                _NativeInstance = null;

            }


        }

        /// <summary>
        /// deleteOnFinalize decides whether disposing this wrapper frees the native object.
        /// </summary>
        public unsafe InterpolateHandleBase(global::GeomAPI_Interpolate* instance, bool deleteOnFinalize) {

            _NativeInstance = null;
            _DeleteOnFinalize = true;

            _NativeInstance = instance;

            _DeleteOnFinalize = deleteOnFinalize;

        }

        public enum InitMode {

            Uninitialized,

        }

        public unsafe InterpolateHandleBase(InterpolateHandleBase.InitMode init) {

            _NativeInstance = null;
            _DeleteOnFinalize = true;

        }

        ~InterpolateHandleBase() {
            Dispose(false);
        }

        private unsafe void ReleaseNative() {

            // Frees the object only when owned, then clears the pointer so a second Dispose does
            // nothing.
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
        /// Compares native addresses; null or another type gives false.
        /// </summary>
        public override unsafe bool Equals(object obj) {

            if (this.GetType().IsInstanceOfType(obj)) {
                System.GC.KeepAlive(this);

                var other = (InterpolateHandleBase)(obj);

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

        public void Dispose() {

            Dispose(true);
            System.GC.SuppressFinalize(this);

            System.GC.KeepAlive(this);

        }

    }

    public sealed class GeomAPI_Interpolate
        : InterpolateHandleBase {

        /// <summary>
        /// Non-owning wrapper; release leaves the native object allocated.
        /// </summary>
        public unsafe GeomAPI_Interpolate(global::GeomAPI_Interpolate* nativeInstance)
            : base(nativeInstance, false) {



        }

        public unsafe GeomAPI_Interpolate(global::GeomAPI_Interpolate* nativeInstance, bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize) {



        }

        public unsafe global::GeomAPI_Interpolate* NativeInstance {
            get {
                return _NativeInstance;
            }
        }

        /// <summary>
        /// Runs the native computation on the wrapped object. Calling it after disposal passes a
        /// null pointer on.
        /// </summary>
        public unsafe void Perform() {

            NativeMethods.InterpolatePerform(_NativeInstance);

            System.GC.KeepAlive(this);

        }

        public unsafe bool IsDone() {

            bool ret_cs;
            ret_cs = NativeMethods.InterpolateIsDone(_NativeInstance);

            System.GC.KeepAlive(this);

            return ret_cs;

        }

    }

}
