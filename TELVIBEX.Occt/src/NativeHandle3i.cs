/*
 * Base for wrappers that hold a pointer to three native ints, with the choice of whether to free
 * that storage made at construction. Dispose and the finalizer both reach ReleaseInstance. It
 * frees through DeleteInstance only when _DeleteOnFinalize is set, and it clears the pointer in
 * every case, so a second release does nothing and IsDisposed becomes true.
 */
namespace TELVIBEX.Occt {
    using System;
    
    public abstract class NativeHandle3i : IDisposable {
        
        protected unsafe IntVector3* _NativeInstance;
        
        protected bool _DeleteOnFinalize;
        
        public enum InitMode : int {
            Uninitialized = 0,
        }
        
        protected virtual unsafe void DeleteInstance() {
            var __ptr = _NativeInstance;
            if (__ptr != null)
            {
                // 12 bytes is three 4-byte ints, the block that the subclass reads and writes.
                Module1.delete((void*)__ptr, 12u);
                _NativeInstance = null;
            }
        }
        
        public unsafe NativeHandle3i(IntVector3* instance, bool deleteOnFinalize) {
            this._NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }
        
        /// <summary>
        /// Starts with no storage but marked as owning, so a pointer stored later is freed on
        /// release. IsDisposed reports true until then.
        /// </summary>
        public unsafe NativeHandle3i(InitMode init) {
            this._NativeInstance = null;
            this._DeleteOnFinalize = true;
        }
        
        ~NativeHandle3i() {
            Dispose(false);
        }
        
        private unsafe void ReleaseInstance() {
            if (this != null && _NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                    DeleteInstance();
                _NativeInstance = null;
            }
        }
        
        public unsafe bool IsDisposed() {
            return this == null || _NativeInstance == null;
        }
        
        public override unsafe bool Equals(object obj) {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeHandle3i)obj)._NativeInstance;
            }
            return false;
        }
        
        /// <summary>
        /// The address is cast to int, so wrappers that Equals finds equal (same address) hash
        /// alike. A released wrapper hashes to 0.
        /// </summary>
        public override unsafe int GetHashCode() {
            return (int)_NativeInstance;
        }
        
        protected virtual void Dispose(bool disposing) {
            ReleaseInstance();
        }
        
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
