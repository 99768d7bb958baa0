/*
 * Base for wrappers that hold a pointer to four native ints, with ownership fixed by the
 * constructor. The finalizer and Dispose both lead to ReleaseInstance. It frees the block through
 * DeleteInstance only if _DeleteOnFinalize is set, and it always nulls the pointer, so repeated
 * release does nothing and IsDisposed turns true.
 */
namespace TELVIBEX.Occt {
    using System;
    
    public abstract class NativeHandle4i : IDisposable {
        
        protected unsafe IntVector4* _NativeInstance;
        
        protected bool _DeleteOnFinalize;
        
        public enum InitMode : int {
            Uninitialized = 0,
        }
        
        protected virtual unsafe void DeleteInstance() {
            var __ptr = _NativeInstance;
            if (__ptr != null)
            {
                // 16 bytes is four 4-byte ints.
                Module1.delete((void*)__ptr, 16u);
                _NativeInstance = null;
            }
        }
        
        /// <summary>
        /// deleteOnFinalize true hands ownership of the block to this wrapper, and false leaves
        /// freeing to the caller.
        /// </summary>
        public unsafe NativeHandle4i(IntVector4* instance, bool deleteOnFinalize) {
            this._NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }
        
        public unsafe NativeHandle4i(InitMode init) {
            this._NativeInstance = null;
            this._DeleteOnFinalize = true;
        }
        
        ~NativeHandle4i() {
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
        
        /// <summary>
        /// True after any release, and also for an InitMode-built wrapper that has not been given
        /// storage.
        /// </summary>
        public unsafe bool IsDisposed() {
            return this == null || _NativeInstance == null;
        }
        
        public override unsafe bool Equals(object obj) {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeHandle4i)obj)._NativeInstance;
            }
            return false;
        }
        
        public override unsafe int GetHashCode() {
            return (int)_NativeInstance;
        }
        
        /// <summary>
        /// disposing is ignored, so explicit disposal and finalization release in exactly the same
        /// way.
        /// </summary>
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
