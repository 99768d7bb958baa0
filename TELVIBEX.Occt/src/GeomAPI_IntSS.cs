/*
 * Wraps a native surface-surface intersection object using the same ownership scheme as the other
 * handle bases. Unlike the other wrappers, its queries read native memory directly: IsDone tests
 * the first byte, and NbLines subtracts two integers stored at fixed offsets, so both depend on
 * the native layout. Disposal casts the pointer to GeomInt_IntSS, destroys it through
 * DestroyGeomIntSS, then frees the memory.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security;

namespace TELVIBEX.Occt {
    public abstract class IntSSHandleBase
        : System.IDisposable {

        protected unsafe global::GeomAPI_IntSS* _NativeInstance;
        protected bool _DeleteOnFinalize;

        protected virtual unsafe void DeleteInstance() {

            var handle0 = _NativeInstance;

            if (handle0 != null) {
                var h0 = handle0;


                // The destroy call takes the pointer as a GeomInt_IntSS*, so it relies on that
                // type sitting at the start of the object.
                NativeMethods.DestroyGeomIntSS((global::GeomInt_IntSS*)h0);

                NativeMethods.OperatorDelete(handle0);

                _NativeInstance = null;

            }


        }

        /// <summary>
        /// Ownership comes from deleteOnFinalize; when it is false, release only clears the
        /// pointer.
        /// </summary>
        public unsafe IntSSHandleBase(global::GeomAPI_IntSS* instance, bool deleteOnFinalize) {

            _NativeInstance = null;
            _DeleteOnFinalize = true;

            _NativeInstance = instance;

            _DeleteOnFinalize = deleteOnFinalize;

        }

        public enum InitMode {

            Uninitialized,

        }

        public unsafe IntSSHandleBase(IntSSHandleBase.InitMode init) {

            _NativeInstance = null;
            _DeleteOnFinalize = true;

        }

        ~IntSSHandleBase() {
            Dispose(false);
        }

        private unsafe void ReleaseNative() {

            // Frees the object only when owned, then clears the pointer so repeated release does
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
        /// Equal when both wrappers hold the same native address.
        /// </summary>
        public override unsafe bool Equals(object obj) {

            if (this.GetType().IsInstanceOfType(obj)) {
                System.GC.KeepAlive(this);

                var other = (IntSSHandleBase)(obj);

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

            // Releases now and suppresses the finalizer, which would otherwise repeat the release
            // path.
            Dispose(true);
            System.GC.SuppressFinalize(this);

            System.GC.KeepAlive(this);

        }

    }

    public sealed class GeomAPI_IntSS
        : IntSSHandleBase {

        public unsafe GeomAPI_IntSS(global::GeomAPI_IntSS* nativeInstance)
            : base(nativeInstance, false) {



        }

        public unsafe GeomAPI_IntSS(global::GeomAPI_IntSS* nativeInstance, bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize) {



        }

        public unsafe global::GeomAPI_IntSS* NativeInstance {
            get {
                return _NativeInstance;
            }
        }

        public unsafe bool IsDone() {

            bool ret_cs;
            // Reads the first byte of the native object instead of calling a native method; any
            // nonzero value counts as true.
            var ptr1 = (byte*)_NativeInstance;
            ret_cs = *(ptr1) != 0;

            System.GC.KeepAlive(this);

            return ret_cs;

        }

        public unsafe int NbLines() {

            int ret_cs;
            var ptr2 = (byte*)_NativeInstance;
            // Reads two ints at byte offsets 192 and 220 and returns the second minus the first.
            // For example, 7 at offset 220 and 4 at offset 192 give 3.
            var ptr3 = ptr2 + 192;
            var ptr4 = ptr2 + 220;
            var ptr5 = *(int*)ptr4;
            ret_cs = ptr5 - *(int*)ptr3;

            // Keeps the wrapper reachable until the raw reads above have finished.
            System.GC.KeepAlive(this);

            return ret_cs;

        }

    }

}
