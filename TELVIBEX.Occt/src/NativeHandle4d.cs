/*
 * Base for wrappers that hold a pointer to four native doubles and may own it. ReleaseInstance is
 * reached from both Dispose and the finalizer. It calls DeleteInstance to free the block only when
 * _DeleteOnFinalize is true, then nulls the pointer, which makes repeated release harmless and
 * turns IsDisposed true.
 */
namespace TELVIBEX.Occt {
    using System;
    
    public abstract class NativeHandle4d : IDisposable {
        
        protected unsafe NativeVec4d* _NativeInstance;
        
        protected bool _DeleteOnFinalize;
        
        public enum InitMode : int {
            Uninitialized = 0,
        }
        
        protected virtual unsafe void DeleteInstance() {
            var __ptr = _NativeInstance;
            if (__ptr != null)
            {
                // 32 bytes is four 8-byte doubles.
                Module1.delete((void*)__ptr, 32u);
                _NativeInstance = null;
            }
        }
        
        public unsafe NativeHandle4d(NativeVec4d* instance, bool deleteOnFinalize) {
            this._NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }
        
        /// <summary>
        /// No storage yet but flagged as owner, so a pointer assigned afterwards is freed when
        /// released.
        /// </summary>
        public unsafe NativeHandle4d(InitMode init) {
            this._NativeInstance = null;
            this._DeleteOnFinalize = true;
        }
        
        ~NativeHandle4d() {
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
        
        /// <summary>
        /// Compares addresses, so two wrappers over the same four doubles are equal. An object that
        /// is not an instance of this wrapper's type gives false.
        /// </summary>
        public override unsafe bool Equals(object obj) {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeHandle4d)obj)._NativeInstance;
            }
            return false;
        }
        
        public override unsafe int GetHashCode() {
            return (int)_NativeInstance;
        }
        
        protected virtual void Dispose(bool disposing) {
            ReleaseInstance();
        }
        
        /// <summary>
        /// Releases first and then suppresses the finalizer, so a disposed object is not released a
        /// second time by the finalizer.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
