/*
 * Wraps raw pointers to native geometry objects in disposable managed classes. Each abstract base
 * holds one pointer and a flag that says whether the wrapper owns it. Dispose and the finalizer
 * both go through ReleaseNative, which calls DeleteInstance only when the flag is set and clears
 * the pointer either way. The sealed subclasses expose that pointer and pass queries such as
 * extrema counts and distances on to NativeMethods, keeping the wrapper reachable until each call
 * returns. The base classes differ mainly in how DeleteInstance tears down the native object
 * before its memory is freed.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security;

namespace TELVIBEX.Occt {
    /// <summary>
    /// Base for the GeomAPI wrapper. Its DeleteInstance passes the pointer straight to
    /// OperatorDelete with no type-specific destroy call first. Its field is private protected, so
    /// only derived types in this assembly can reach it.
    /// </summary>
    public abstract class NativeHandleBase8
        : System.IDisposable {

        /// <summary>
        /// Null means there is no native object. It is null after the InitMode constructor and
        /// after release, and IsDisposed, Equals and GetHashCode read it directly.
        /// </summary>
        private protected unsafe global::GeomAPI* _NativeInstance;
        /// <summary>
        /// When true, release frees the native object. When false, the wrapper only forgets the
        /// pointer and leaves the native object in place.
        /// </summary>
        protected bool _DeleteOnFinalize;

        protected virtual unsafe void DeleteInstance() {

            // Copying the field to a local and testing it for null means a second call does
            // nothing once the field has been cleared.
            global::GeomAPI* handle = _NativeInstance;

            if (handle != null) {

                NativeMethods.OperatorDelete(handle);

                _NativeInstance = null;

            }

        }

        /// <summary>
        /// The two defaults are overwritten at once by the arguments. deleteOnFinalize alone
        /// decides whether Dispose or the finalizer frees the object.
        /// </summary>
        internal unsafe NativeHandleBase8(global::GeomAPI* instance, bool deleteOnFinalize) {

            _NativeInstance = null;
            _DeleteOnFinalize = true;

            _NativeInstance = instance;

            _DeleteOnFinalize = deleteOnFinalize;

        }

        public enum InitMode {

            Uninitialized,

        }

        /// <summary>
        /// Builds an empty wrapper with a null pointer but with ownership set to true, so
        /// IsDisposed reports true straight away.
        /// </summary>
        public unsafe NativeHandleBase8(NativeHandleBase8.InitMode init) {

            _NativeInstance = null;
            _DeleteOnFinalize = true;

        }

        /// <summary>
        /// Runs only if Dispose was never called, because Dispose suppresses finalization. It takes
        /// the same release path as Dispose.
        /// </summary>
        ~NativeHandleBase8() {
            Dispose(false);
        }

        /// <summary>
        /// Frees the native object only when the wrapper owns it, then clears the pointer in both
        /// cases. Later calls therefore see a disposed wrapper, and no pointer is freed twice from
        /// here.
        /// </summary>
        private unsafe void ReleaseNative() {

            if (this != null && _NativeInstance != null) {
                if (_DeleteOnFinalize) {
                    DeleteInstance();
                }

                _NativeInstance = null;

            }

        }

        /// <summary>
        /// Returns true whenever the pointer is null. That covers both a released wrapper and one
        /// built with InitMode.Uninitialized, and the two cases are not told apart.
        /// </summary>
        public unsafe bool IsDisposed() {

            if (this != null && _NativeInstance != null) {

            } else {
                return true;
            }

            return false;

        }

        /// <summary>
        /// Compares native addresses, so two separately created wrappers around one native object
        /// are equal. If obj is null or not an instance of this object's runtime type, the result
        /// is false.
        /// </summary>
        public override unsafe bool Equals(object obj) {

            if (this.GetType().IsInstanceOfType(obj)) {
                System.GC.KeepAlive(this);

                var other = (NativeHandleBase8)(obj);

                bool ret_cs;
                ret_cs = _NativeInstance == other._NativeInstance;

                return ret_cs;
            }

            return false;

        }

        /// <summary>
        /// Equal pointers give equal hashes, which matches Equals. A null pointer hashes to 0.
        /// </summary>
        public override unsafe int GetHashCode() {

            var ret_cs = (int)_NativeInstance;

            return ret_cs;

        }

        /// <summary>
        /// Both branches release the native object, so disposal and finalization behave alike. A
        /// subclass can override this method to add its own cleanup.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (disposing) {

                ReleaseNative();

            } else {
                ReleaseNative();
            }

        }

        /// <summary>
        /// Releases the object now and removes the wrapper from finalization so the finalizer does
        /// not run later. Repeated calls do nothing more, because the pointer is already null.
        /// </summary>
        public void Dispose() {

            Dispose(true);
            System.GC.SuppressFinalize(this);

            System.GC.KeepAlive(this);

        }

    }

    public sealed partial class GeomAPI
        : NativeHandleBase8 {

        /// <summary>
        /// Non-owning wrapper: disposing or finalizing it leaves the native object alive.
        /// </summary>
        internal unsafe GeomAPI(global::GeomAPI* nativeInstance)
            : base(nativeInstance, false) {



        }

        /// <summary>
        /// The caller chooses whether this wrapper frees the native object.
        /// </summary>
        internal unsafe GeomAPI(global::GeomAPI* nativeInstance, bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize) {



        }

        /// <summary>
        /// Returns null after release, so read it fresh rather than keeping a copy past disposal.
        /// </summary>
        internal unsafe global::GeomAPI* NativeInstance {
            get {
                return _NativeInstance;
            }
        }

    }

    /// <summary>
    /// Uses the same ownership and release scheme for the curve-curve extrema object. Here
    /// DeleteInstance first passes the object to DestroyExtremaCurveCurve and then frees the memory
    /// at that address.
    /// </summary>
    public abstract class ExtremaCurveCurveHandleBase
        : System.IDisposable {

        protected unsafe global::GeomAPI_ExtremaCurveCurve* _NativeInstance;
        protected bool _DeleteOnFinalize;

        protected virtual unsafe void DeleteInstance() {

            var handle0 = _NativeInstance;

            if (handle0 != null) {
                var h0 = handle0;


                // The destroy call runs while the memory is still allocated; OperatorDelete on the
                // same address comes after it.
                NativeMethods.DestroyExtremaCurveCurve(h0);

                NativeMethods.OperatorDelete(handle0);

                _NativeInstance = null;

            }


        }

        /// <summary>
        /// Unlike the internal constructor of NativeHandleBase8, this one is public, so code
        /// outside the assembly can wrap a pointer and choose ownership.
        /// </summary>
        public unsafe ExtremaCurveCurveHandleBase(global::GeomAPI_ExtremaCurveCurve* instance, bool deleteOnFinalize) {

            _NativeInstance = null;
            _DeleteOnFinalize = true;

            _NativeInstance = instance;

            _DeleteOnFinalize = deleteOnFinalize;

        }

        public enum InitMode {

            Uninitialized,

        }

        /// <summary>
        /// Leaves the pointer null with ownership true, so IsDisposed is true until a pointer is
        /// stored.
        /// </summary>
        public unsafe ExtremaCurveCurveHandleBase(ExtremaCurveCurveHandleBase.InitMode init) {

            _NativeInstance = null;
            _DeleteOnFinalize = true;

        }

        ~ExtremaCurveCurveHandleBase() {
            Dispose(false);
        }

        /// <summary>
        /// Same release rule as NativeHandleBase8: free the object only if owned, then clear the
        /// pointer.
        /// </summary>
        private unsafe void ReleaseNative() {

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
        /// Equality is by native address, so null or an object of another type gives false.
        /// </summary>
        public override unsafe bool Equals(object obj) {

            if (this.GetType().IsInstanceOfType(obj)) {
                System.GC.KeepAlive(this);

                var other = (ExtremaCurveCurveHandleBase)(obj);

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

    public sealed class GeomAPI_ExtremaCurveCurve
        : ExtremaCurveCurveHandleBase {

        /// <summary>
        /// Wraps the pointer without taking ownership; release only clears the field.
        /// </summary>
        public unsafe GeomAPI_ExtremaCurveCurve(global::GeomAPI_ExtremaCurveCurve* nativeInstance)
            : base(nativeInstance, false) {



        }

        public unsafe GeomAPI_ExtremaCurveCurve(global::GeomAPI_ExtremaCurveCurve* nativeInstance, bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize) {



        }

        public unsafe global::GeomAPI_ExtremaCurveCurve* NativeInstance {
            get {
                return _NativeInstance;
            }
        }

        /// <summary>
        /// Returns the count computed on the native side. Distance passes its Index to the native
        /// call without checking it here.
        /// </summary>
        public unsafe int NbExtrema() {

            var ret_cs = NativeMethods.ExtremaCurveCurveNbExtrema(_NativeInstance);

            // Holds the wrapper alive until the native call returns, so the finalizer cannot free
            // the object while it is in use.
            System.GC.KeepAlive(this);

            return ret_cs;

        }

        public unsafe double Distance(int Index) {

            var ret_cs = NativeMethods.ExtremaCurveCurveDistance(_NativeInstance, Index);

            System.GC.KeepAlive(this);

            return ret_cs;

        }

        public unsafe bool IsParallel() {

            bool ret_cs;
            // Treats the memory 8 bytes into the native object as an Extrema_ExtCS and queries it
            // directly, so this depends on that native layout.
            var ptr1 = (global::Extrema_ExtCC*)((byte*)_NativeInstance + 8);
            ret_cs = NativeMethods.ExtCCIsParallel(ptr1);

            System.GC.KeepAlive(this);

            return ret_cs;

        }

        public unsafe double LowerDistance() {

            var ret_cs = NativeMethods.ExtremaCurveCurveLowerDistance(_NativeInstance);

            System.GC.KeepAlive(this);

            return ret_cs;

        }

        /// <summary>
        /// A separate native query from LowerDistance; both return the native result unchanged.
        /// </summary>
        public unsafe double TotalLowerDistance() {

            var ret_cs = NativeMethods.ExtremaCurveCurveTotalLowerDistance(_NativeInstance);

            System.GC.KeepAlive(this);

            return ret_cs;

        }

    }

    /// <summary>
    /// Same scheme for the curve-surface extrema object. DeleteInstance destroys an Extrema_ExtCS
    /// embedded 8 bytes in before freeing the whole block.
    /// </summary>
    public abstract class ExtremaCurveSurfaceHandleBase
        : System.IDisposable {

        protected unsafe global::GeomAPI_ExtremaCurveSurface* _NativeInstance;
        protected bool _DeleteOnFinalize;

        protected virtual unsafe void DeleteInstance() {

            var handle0 = _NativeInstance;

            if (handle0 != null) {
                var h0 = handle0;

                // This offset has to match the one IsParallel uses in GeomAPI_ExtremaCurveSurface.
                var ptr1 = (global::Extrema_ExtCS*)((byte*)h0 + 8);

                NativeMethods.DestroyExtCS(ptr1);

                NativeMethods.OperatorDelete(handle0);

                _NativeInstance = null;

            }


        }

        public unsafe ExtremaCurveSurfaceHandleBase(global::GeomAPI_ExtremaCurveSurface* instance, bool deleteOnFinalize) {

            _NativeInstance = null;
            _DeleteOnFinalize = true;

            _NativeInstance = instance;

            _DeleteOnFinalize = deleteOnFinalize;

        }

        public enum InitMode {

            Uninitialized,

        }

        public unsafe ExtremaCurveSurfaceHandleBase(ExtremaCurveSurfaceHandleBase.InitMode init) {

            _NativeInstance = null;
            _DeleteOnFinalize = true;

        }

        ~ExtremaCurveSurfaceHandleBase() {
            Dispose(false);
        }

        private unsafe void ReleaseNative() {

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

        public override unsafe bool Equals(object obj) {

            if (this.GetType().IsInstanceOfType(obj)) {
                System.GC.KeepAlive(this);

                var other = (ExtremaCurveSurfaceHandleBase)(obj);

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

    public sealed class GeomAPI_ExtremaCurveSurface
        : ExtremaCurveSurfaceHandleBase {

        /// <summary>
        /// Non-owning wrapper; pass deleteOnFinalize true to the other constructor to have release
        /// free the object.
        /// </summary>
        public unsafe GeomAPI_ExtremaCurveSurface(global::GeomAPI_ExtremaCurveSurface* nativeInstance)
            : base(nativeInstance, false) {



        }

        public unsafe GeomAPI_ExtremaCurveSurface(global::GeomAPI_ExtremaCurveSurface* nativeInstance, bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize) {



        }

        public unsafe global::GeomAPI_ExtremaCurveSurface* NativeInstance {
            get {
                return _NativeInstance;
            }
        }

        public unsafe int NbExtrema() {

            var ret_cs = NativeMethods.ExtremaCurveSurfaceNbExtrema(_NativeInstance);

            System.GC.KeepAlive(this);

            return ret_cs;

        }

        /// <summary>
        /// Index goes straight to the native call; any range rule lives on the native side.
        /// </summary>
        public unsafe double Distance(int Index) {

            var ret_cs = NativeMethods.ExtremaCurveSurfaceDistance(_NativeInstance, Index);

            System.GC.KeepAlive(this);

            return ret_cs;

        }

        public unsafe bool IsParallel() {

            bool ret_cs;
            // Reads the same embedded Extrema_ExtCS at byte offset 8 that DeleteInstance destroys.
            var ptr1 = (global::Extrema_ExtCS*)((byte*)_NativeInstance + 8);
            ret_cs = NativeMethods.ExtCSIsParallel(ptr1);

            System.GC.KeepAlive(this);

            return ret_cs;

        }

        public unsafe double LowerDistance() {

            var ret_cs = NativeMethods.ExtremaCurveSurfaceLowerDistance(_NativeInstance);

            System.GC.KeepAlive(this);

            return ret_cs;

        }

    }

    /// <summary>
    /// Same scheme for the surface-surface extrema object. DeleteInstance destroys an Extrema_ExtSS
    /// embedded 8 bytes in, then frees the block.
    /// </summary>
    public abstract class ExtremaSurfaceSurfaceHandleBase
        : System.IDisposable {

        protected unsafe global::GeomAPI_ExtremaSurfaceSurface* _NativeInstance;
        protected bool _DeleteOnFinalize;

        protected virtual unsafe void DeleteInstance() {

            var handle0 = _NativeInstance;

            if (handle0 != null) {
                var h0 = handle0;

                // Must stay in step with the offset used by
                // GeomAPI_ExtremaSurfaceSurface.IsParallel.
                var ptr1 = (global::Extrema_ExtSS*)((byte*)h0 + 8);

                NativeMethods.DestroyExtSS(ptr1);

                NativeMethods.OperatorDelete(handle0);

                _NativeInstance = null;

            }


        }

        public unsafe ExtremaSurfaceSurfaceHandleBase(global::GeomAPI_ExtremaSurfaceSurface* instance, bool deleteOnFinalize) {

            _NativeInstance = null;
            _DeleteOnFinalize = true;

            _NativeInstance = instance;

            _DeleteOnFinalize = deleteOnFinalize;

        }

        public enum InitMode {

            Uninitialized,

        }

        public unsafe ExtremaSurfaceSurfaceHandleBase(ExtremaSurfaceSurfaceHandleBase.InitMode init) {

            _NativeInstance = null;
            _DeleteOnFinalize = true;

        }

        ~ExtremaSurfaceSurfaceHandleBase() {
            Dispose(false);
        }

        private unsafe void ReleaseNative() {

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

        public override unsafe bool Equals(object obj) {

            if (this.GetType().IsInstanceOfType(obj)) {
                System.GC.KeepAlive(this);

                var other = (ExtremaSurfaceSurfaceHandleBase)(obj);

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

    public sealed class GeomAPI_ExtremaSurfaceSurface
        : ExtremaSurfaceSurfaceHandleBase {

        /// <summary>
        /// Non-owning wrapper; disposal clears the pointer without freeing the native object.
        /// </summary>
        public unsafe GeomAPI_ExtremaSurfaceSurface(global::GeomAPI_ExtremaSurfaceSurface* nativeInstance)
            : base(nativeInstance, false) {



        }

        public unsafe GeomAPI_ExtremaSurfaceSurface(global::GeomAPI_ExtremaSurfaceSurface* nativeInstance, bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize) {



        }

        public unsafe global::GeomAPI_ExtremaSurfaceSurface* NativeInstance {
            get {
                return _NativeInstance;
            }
        }

        public unsafe int NbExtrema() {

            var ret_cs = NativeMethods.ExtremaSurfaceSurfaceNbExtrema(_NativeInstance);

            System.GC.KeepAlive(this);

            return ret_cs;

        }

        public unsafe double Distance(int Index) {

            var ret_cs = NativeMethods.ExtremaSurfaceSurfaceDistance(_NativeInstance, Index);

            System.GC.KeepAlive(this);

            return ret_cs;

        }

        public unsafe bool IsParallel() {

            bool ret_cs;
            // Queries the Extrema_ExtSS at byte offset 8 directly, the same sub-object
            // DeleteInstance destroys.
            var ptr1 = (global::Extrema_ExtSS*)((byte*)_NativeInstance + 8);
            ret_cs = NativeMethods.ExtSSIsParallel(ptr1);

            System.GC.KeepAlive(this);

            return ret_cs;

        }

        /// <summary>
        /// Returns the native result unchanged; the wrapper stays reachable until the call
        /// completes.
        /// </summary>
        public unsafe double LowerDistance() {

            var ret_cs = NativeMethods.ExtremaSurfaceSurfaceLowerDistance(_NativeInstance);

            System.GC.KeepAlive(this);

            return ret_cs;

        }

    }

}
