/*
 * Wraps a native curve-surface intersection object in a disposable handle, using the same owning
 * and non-owning scheme as the extrema wrappers. Disposal or finalization goes through
 * ReleaseNative, which destroys and frees the object only when the wrapper owns it, then clears
 * the pointer. The sealed subclass passes IsDone, NbPoints and NbSegments to NativeMethods and
 * keeps itself reachable until each call returns.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security;

namespace TELVIBEX.Occt {
    public abstract class IntCSHandleBase
        : System.IDisposable {

        protected unsafe global::GeomAPI_IntCS* _NativeInstance;
        protected bool _DeleteOnFinalize;

        protected virtual unsafe void DeleteInstance() {

            var handle0 = _NativeInstance;

            if (handle0 != null) {
                var h0 = handle0;


                // DestroyIntCS runs on the object before OperatorDelete releases the memory at the
                // same address.
                NativeMethods.DestroyIntCS(h0);

                NativeMethods.OperatorDelete(handle0);

                _NativeInstance = null;

            }


        }

        /// <summary>
        /// With deleteOnFinalize false, release only clears the pointer and the native object stays
        /// allocated.
        /// </summary>
        public unsafe IntCSHandleBase(global::GeomAPI_IntCS* instance, bool deleteOnFinalize) {

            _NativeInstance = null;
            _DeleteOnFinalize = true;

            _NativeInstance = instance;

            _DeleteOnFinalize = deleteOnFinalize;

        }

        public enum InitMode {

            Uninitialized,

        }

        /// <summary>
        /// Empty wrapper: the pointer is null, so IsDisposed is true and release does nothing.
        /// </summary>
        public unsafe IntCSHandleBase(IntCSHandleBase.InitMode init) {

            _NativeInstance = null;
            _DeleteOnFinalize = true;

        }

        ~IntCSHandleBase() {
            Dispose(false);
        }

        private unsafe void ReleaseNative() {

            // Frees the object only when owned, then clears the pointer in all cases, so a second
            // Dispose or a later finalizer does nothing.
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
        /// Wrappers are equal when they hold the same native address; null or another type gives
        /// false.
        /// </summary>
        public override unsafe bool Equals(object obj) {

            if (this.GetType().IsInstanceOfType(obj)) {
                System.GC.KeepAlive(this);

                var other = (IntCSHandleBase)(obj);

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
            // Stops the finalizer from running later, because the object is already released.
            System.GC.SuppressFinalize(this);

            System.GC.KeepAlive(this);

        }

    }

    public sealed class GeomAPI_IntCS
        : IntCSHandleBase {

        /// <summary>
        /// Non-owning wrapper around an existing native object.
        /// </summary>
        public unsafe GeomAPI_IntCS(global::GeomAPI_IntCS* nativeInstance)
            : base(nativeInstance, false) {



        }

        public unsafe GeomAPI_IntCS(global::GeomAPI_IntCS* nativeInstance, bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize) {



        }

        public unsafe global::GeomAPI_IntCS* NativeInstance {
            get {
                return _NativeInstance;
            }
        }

        public unsafe bool IsDone() {

            bool ret_cs;
            ret_cs = NativeMethods.IntCSIsDone(_NativeInstance);

            System.GC.KeepAlive(this);

            return ret_cs;

        }

        /// <summary>
        /// NbPoints and NbSegments return the native counts unchanged; they read the same pointer,
        /// which is null after disposal.
        /// </summary>
        public unsafe int NbPoints() {

            var ret_cs = NativeMethods.IntCSNbPoints(_NativeInstance);

            System.GC.KeepAlive(this);

            return ret_cs;

        }

        public unsafe int NbSegments() {

            var ret_cs = NativeMethods.IntCSNbSegments(_NativeInstance);

            System.GC.KeepAlive(this);

            return ret_cs;

        }

    }

}
