/*
 * Base for wrappers that hold a pointer to four native floats, owning them or not as set at
 * construction. Explicit Dispose and the finalizer both funnel into ReleaseInstance. It frees
 * through DeleteInstance only when _DeleteOnFinalize is true and then clears the pointer, so later
 * releases are no-ops and IsDisposed reports true.
 */
namespace TELVIBEX.Occt {
    using System;
    
    public abstract class NativeHandle4f : IDisposable {
        
        protected unsafe FloatVector4* _NativeInstance;
        
        protected bool _DeleteOnFinalize;
        
        public enum InitMode : int {
            Uninitialized = 0,
        }
        
        protected virtual unsafe void DeleteInstance() {
            var __ptr = _NativeInstance;
            if (__ptr != null)
            {
                // 16 bytes is four 4-byte floats.
                Module1.delete((void*)__ptr, 16u);
                _NativeInstance = null;
            }
        }
        
        public unsafe NativeHandle4f(FloatVector4* instance, bool deleteOnFinalize) {
            this._NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }
        
        public unsafe NativeHandle4f(InitMode init) {
            this._NativeInstance = null;
            this._DeleteOnFinalize = true;
        }
        
        /// <summary>
        /// Runs only if Dispose was never called, because Dispose suppresses finalization. It
        /// releases with disposing false, which takes the same path.
        /// </summary>
        ~NativeHandle4f() {
            Dispose(false);
        }
        
        /// <summary>
        /// When _DeleteOnFinalize is false, the pointer is still cleared without freeing, so the
        /// wrapper just forgets storage it does not own.
        /// </summary>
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
                return _NativeInstance == ((NativeHandle4f)obj)._NativeInstance;
            }
            return false;
        }
        
        /// <summary>
        /// Address cast to int, consistent with the address-based Equals. Zero once the pointer is
        /// cleared.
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
