/*
 * Owns or borrows a pointer to a native NativeBSplineSequence.Iterator with the same release-once
 * pattern. Dispose and the finalizer both go through FinalizeNative, which calls DeleteInstance
 * only when the handle owns the pointer. Equality compares the wrapped addresses.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.CodeDom.Compiler;
    using System.Diagnostics.CodeAnalysis;
    using System.Resources;

    public abstract unsafe class NativeIteratorHandle2 : IDisposable
    {
        protected NativeBSplineSequence.Iterator* _NativeInstance;
        protected bool _DeleteOnFinalize;

        public NativeIteratorHandle2(NativeBSplineSequence.Iterator* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public NativeIteratorHandle2(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
        
        ~NativeIteratorHandle2()
        {
            FinalizeNative();
        }
        
        private void FinalizeNative()
        {
            // Returns early once the pointer is null, so repeated Dispose calls and a finalizer
            // run after Dispose do nothing.
            if (this == null || _NativeInstance == null) return;
            if (_DeleteOnFinalize) DeleteInstance();
            _NativeInstance = null;
        }
        
        public bool IsDisposed()
        {
            return this == null || _NativeInstance == null;
        }
        
        public override bool Equals(Object obj)
        {
            if (!GetType().IsInstanceOfType(obj)) return false;
            // Two wrappers are equal when they hold the same native address; the type test accepts
            // obj of this runtime type or a subclass of it.
            bool __ret = (void*) _NativeInstance == (void*) ((NativeIteratorHandle2)obj)._NativeInstance;
            GC.KeepAlive(this);
            return __ret;
        }

        public override int GetHashCode()
        {
            return (int)_NativeInstance;
        }

        protected virtual unsafe void DeleteInstance()
        {
            // The pointer is copied to a local and checked, so a null pointer skips
            // Module1.delete. The field is nulled afterwards so later calls see the handle as
            // released.
            NativeBSplineSequence.Iterator* ptr = _NativeInstance;
            if (ptr == null) return;
            Module1.delete(ptr, 8U);
            _NativeInstance = null;
        }
        
        protected virtual void Dispose(bool disposing)
        {
            FinalizeNative();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        public enum InitMode
        {
            Uninitialized = 0
        }
    }
}
