/*
 * Holds a raw pointer to a native NativeBSplineSequence together with an ownership flag, and
 * releases it at most once through FinalizeNative, which both Dispose and the finalizer reach.
 * Equality and hashing use the pointer address rather than the managed object.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.CodeDom.Compiler;
    using System.Diagnostics.CodeAnalysis;
    using System.Resources;

    public abstract unsafe partial class NativeHandle3 : IDisposable
    {
        protected NativeBSplineSequence* _NativeInstance;
        /// <summary>
        /// When true, FinalizeNative calls DeleteInstance before clearing the pointer; when false
        /// the native object is only forgotten.
        /// </summary>
        protected bool _DeleteOnFinalize;

        public NativeHandle3(NativeBSplineSequence* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public NativeHandle3(InitMode init)
        {
            // Starts empty but owning, so a pointer stored here later is deleted on release.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
        
        ~NativeHandle3()
        {
            FinalizeNative();
        }
        
        private void FinalizeNative()
        {
            // A null pointer marks a released handle, so a second Dispose or a later finalizer run
            // does nothing.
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
            bool __ret = (void*) _NativeInstance == (void*) ((NativeHandle3)obj)._NativeInstance;
            GC.KeepAlive(this);
            return __ret;
        }

        public override int GetHashCode()
        {
            return (int)_NativeInstance;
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
