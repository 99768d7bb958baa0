/*
 * Defines the abstract owner classes that tie a managed wrapper to a native sequence or sequence
 * iterator, with one sequence holder and one iterator holder each for Vec2d, XY and XYZ sequences.
 * Each keeps a raw pointer plus a deleteOnFinalize ownership flag set by its constructor. Dispose
 * and the finalizer both route to ReleaseNative, which deletes the native object only when owned
 * and then nulls the pointer, so repeated disposal does nothing further and IsDisposed reports
 * true. Equality and hashing both use the pointer. The sequence wrappers derive from the Vec2d and
 * XY holders here.
 */
using global::System;
using global::System.Runtime.InteropServices;
namespace TELVIBEX.Occt {
    public abstract unsafe partial class NativeHandleVec2d : global::System.IDisposable {
        /// <summary>
        /// Native sequence pointer read by the derived wrappers; null means it was never set or has
        /// already been released.
        /// </summary>
        protected NativeVec2dSequence* _NativeInstance;
        /// <summary>
        /// True when this wrapper owns the native object and must delete it on release; false
        /// leaves the object alive.
        /// </summary>
        protected bool _DeleteOnFinalize;
        public NativeHandleVec2d(NativeVec2dSequence* instance, bool deleteOnFinalize) {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }
        /// <summary>
        /// Finalizer path: it passes false, but Dispose(bool) releases the same way for both
        /// values.
        /// </summary>
        ~NativeHandleVec2d() {
            Dispose(false);
        }
        private void ReleaseNative() {
            // Deletes only an owned, still-attached instance through DeleteInstance, then always
            // detaches, so a non-owned native sequence is left alive.
            if (((this != null)&&(_NativeInstance != null))) {
                if (_DeleteOnFinalize) {
                    DeleteInstance();
                }
                // Nulling the pointer makes later Dispose or finalizer runs skip deletion and
                // makes IsDisposed return true.
                _NativeInstance = null;
            }
        }
        public bool IsDisposed() {
            return (!((this != null)&&(_NativeInstance != null)));
        }
        public override bool Equals(object obj) {
            // obj must be an instance of this object's runtime type, including derived types, and
            // the check also turns null away.
            if (this.GetType().IsInstanceOfType(obj)) {
                GC.KeepAlive(this);
                return (_NativeInstance == ((NativeHandleVec2d)obj)._NativeInstance);
            }
            return false;
        }
        public override int GetHashCode() {
            // The pointer is cast to int, so on 64-bit builds only its low bits survive, which
            // still keeps equal pointers at equal hashes as Equals requires.
            return (int)_NativeInstance;
        }
        protected virtual void Dispose(bool disposing) {
            ReleaseNative();
        }
        public void Dispose() {
            Dispose(true);
            // After an explicit release the finalizer is no longer needed, so it is suppressed,
            // and KeepAlive holds the object until this point.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        /// <summary>
        /// Uninitialized form: there is no native object yet, but ownership is preset, so a derived
        /// class that assigns the pointer later has it released through DeleteInstance; until then
        /// IsDisposed returns true.
        /// </summary>
        public NativeHandleVec2d(InitMode init) {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
        public enum InitMode : int {
            Uninitialized = 0,
        }
    }
    public abstract unsafe class NativeIteratorVec2d : global::System.IDisposable {
        protected NativeVec2dSequence.Iterator* _NativeInstance;
        protected bool _DeleteOnFinalize;
        protected virtual void DeleteInstance() {
            NativeVec2dSequence.Iterator* ptr = _NativeInstance;
            if ((ptr != null)) {
                // Module1.@delete receives the iterator pointer and the size argument 8u, and the
                // field is nulled afterwards, as ReleaseNative also does.
                Module1.@delete((void*)ptr, 8u);
                _NativeInstance = null;
            }
        }
        public NativeIteratorVec2d(NativeVec2dSequence.Iterator* instance, bool deleteOnFinalize) {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }
        ~NativeIteratorVec2d() {
            Dispose(false);
        }
        private void ReleaseNative() {
            if (((this != null)&&(_NativeInstance != null))) {
                if (_DeleteOnFinalize) {
                    DeleteInstance();
                }
                // Reached for owned and non-owned iterators alike; for owned ones DeleteInstance
                // has already nulled it.
                _NativeInstance = null;
            }
        }
        public bool IsDisposed() {
            return (!((this != null)&&(_NativeInstance != null)));
        }
        public override bool Equals(object obj) {
            if (this.GetType().IsInstanceOfType(obj)) {
                GC.KeepAlive(this);
                return (_NativeInstance == ((NativeIteratorVec2d)obj)._NativeInstance);
            }
            return false;
        }
        public override int GetHashCode() {
            // The hash follows the pointer, so two wrappers over the same native iterator hash
            // alike, and any disposed wrapper hashes to 0.
            return (int)_NativeInstance;
        }
        protected virtual void Dispose(bool disposing) {
            ReleaseNative();
        }
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        public NativeIteratorVec2d(InitMode init) {
            // Starts detached with ownership on, and IsDisposed stays true until a pointer is
            // assigned.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
        public enum InitMode : int {
            Uninitialized = 0,
        }
    }
    public abstract unsafe partial class NativeHandleXY : global::System.IDisposable {
        protected NativeXYSequence* _NativeInstance;
        protected bool _DeleteOnFinalize;
        public NativeHandleXY(NativeXYSequence* instance, bool deleteOnFinalize) {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }
        ~NativeHandleXY() {
            Dispose(false);
        }
        private void ReleaseNative() {
            // Same release rule as for Vec2d: delete through DeleteInstance only when owned, then
            // detach in every case.
            if (((this != null)&&(_NativeInstance != null))) {
                if (_DeleteOnFinalize) {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }
        public bool IsDisposed() {
            return (!((this != null)&&(_NativeInstance != null)));
        }
        public override bool Equals(object obj) {
            if (this.GetType().IsInstanceOfType(obj)) {
                GC.KeepAlive(this);
                // Two disposed wrappers of one type compare equal here, since both pointers are
                // null.
                return (_NativeInstance == ((NativeHandleXY)obj)._NativeInstance);
            }
            return false;
        }
        public override int GetHashCode() {
            return (int)_NativeInstance;
        }
        protected virtual void Dispose(bool disposing) {
            ReleaseNative();
        }
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        public NativeHandleXY(InitMode init) {
            _NativeInstance = null;
            // Ownership defaults to true in this form, unlike the one-argument sequence wrapper
            // constructors that pass false.
            _DeleteOnFinalize = true;
        }
        public enum InitMode : int {
            Uninitialized = 0,
        }
    }
    public abstract unsafe class NativeIteratorXY : global::System.IDisposable {
        protected NativeXYSequence.Iterator* _NativeInstance;
        protected bool _DeleteOnFinalize;
        protected virtual void DeleteInstance() {
            NativeXYSequence.Iterator* ptr = _NativeInstance;
            if ((ptr != null)) {
                // Frees the native XY iterator through Module1.@delete with 8u as the second
                // argument, then clears the field so ReleaseNative's null check stops a second
                // free.
                Module1.@delete((void*)ptr, 8u);
                _NativeInstance = null;
            }
        }
        public NativeIteratorXY(NativeXYSequence.Iterator* instance, bool deleteOnFinalize) {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }
        ~NativeIteratorXY() {
            Dispose(false);
        }
        private void ReleaseNative() {
            if (((this != null)&&(_NativeInstance != null))) {
                if (_DeleteOnFinalize) {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }
        public bool IsDisposed() {
            return (!((this != null)&&(_NativeInstance != null)));
        }
        public override bool Equals(object obj) {
            // Compares native pointers only when obj has this runtime type or a derived one; other
            // objects and null give false.
            if (this.GetType().IsInstanceOfType(obj)) {
                GC.KeepAlive(this);
                return (_NativeInstance == ((NativeIteratorXY)obj)._NativeInstance);
            }
            return false;
        }
        public override int GetHashCode() {
            return (int)_NativeInstance;
        }
        protected virtual void Dispose(bool disposing) {
            ReleaseNative();
        }
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        public NativeIteratorXY(InitMode init) {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
        public enum InitMode : int {
            Uninitialized = 0,
        }
    }
    public abstract unsafe partial class NativeHandleSeq : global::System.IDisposable {
        /// <summary>
        /// Holds a native XYZ sequence pointer, and ownership and release follow the same rules as
        /// the Vec2d and XY holders.
        /// </summary>
        protected NativeXYZSequence* _NativeInstance;
        protected bool _DeleteOnFinalize;
        public NativeHandleSeq(NativeXYZSequence* instance, bool deleteOnFinalize) {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }
        ~NativeHandleSeq() {
            Dispose(false);
        }
        private void ReleaseNative() {
            if (((this != null)&&(_NativeInstance != null))) {
                if (_DeleteOnFinalize) {
                    // Only an owning wrapper deletes; a borrowed XYZ sequence is simply detached.
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }
        public bool IsDisposed() {
            return (!((this != null)&&(_NativeInstance != null)));
        }
        public override bool Equals(object obj) {
            if (this.GetType().IsInstanceOfType(obj)) {
                GC.KeepAlive(this);
                return (_NativeInstance == ((NativeHandleSeq)obj)._NativeInstance);
            }
            return false;
        }
        public override int GetHashCode() {
            return (int)_NativeInstance;
        }
        protected virtual void Dispose(bool disposing) {
            ReleaseNative();
        }
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        public NativeHandleSeq(InitMode init) {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
        public enum InitMode : int {
            Uninitialized = 0,
        }
    }
    public abstract unsafe class NativeIteratorSeq : global::System.IDisposable {
        protected NativeXYZSequence.Iterator* _NativeInstance;
        protected bool _DeleteOnFinalize;
        protected virtual void DeleteInstance() {
            NativeXYZSequence.Iterator* ptr = _NativeInstance;
            if ((ptr != null)) {
                // Same native deletion as the other iterator holders, with the pointer and 8u
                // passed to Module1.@delete.
                Module1.@delete((void*)ptr, 8u);
                _NativeInstance = null;
            }
        }
        public NativeIteratorSeq(NativeXYZSequence.Iterator* instance, bool deleteOnFinalize) {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }
        ~NativeIteratorSeq() {
            Dispose(false);
        }
        private void ReleaseNative() {
            if (((this != null)&&(_NativeInstance != null))) {
                if (_DeleteOnFinalize) {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }
        public bool IsDisposed() {
            return (!((this != null)&&(_NativeInstance != null)));
        }
        public override bool Equals(object obj) {
            if (this.GetType().IsInstanceOfType(obj)) {
                GC.KeepAlive(this);
                // Identity of the wrapped native iterator decides equality, not its contents.
                return (_NativeInstance == ((NativeIteratorSeq)obj)._NativeInstance);
            }
            return false;
        }
        public override int GetHashCode() {
            return (int)_NativeInstance;
        }
        protected virtual void Dispose(bool disposing) {
            ReleaseNative();
        }
        public void Dispose() {
            Dispose(true);
            // Keeps the finalizer from running Dispose(false) again after this explicit release.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        public NativeIteratorSeq(InitMode init) {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
        public enum InitMode : int {
            Uninitialized = 0,
        }
    }
}
