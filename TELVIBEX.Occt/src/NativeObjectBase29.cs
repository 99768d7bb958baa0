/*
 * Holds a pointer to a native array and releases it through one path shared by Dispose and the
 * finalizer. ReleaseInstance calls DeleteInstance only if this wrapper owns the pointer, then
 * nulls it, so a second release does nothing. Equality compares addresses, and the hash is the
 * address cut to an int, so it turns 0 after release. InitMode is declared but no constructor here
 * uses it.
 */
#pragma warning disable CS0109
using System;

namespace TELVIBEX.Occt
{
    public abstract partial class NativeObjectBase29 : IDisposable
    {
        protected unsafe NativeXYArray* _NativeInstance;
        /// <summary>
        /// Set by the constructor; false means the native memory is owned elsewhere.
        /// </summary>
        protected bool _DeleteOnFinalize;
        public unsafe NativeObjectBase29(NativeXYArray* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }
        private unsafe void ReleaseInstance()
        {
            if (_NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }
        public unsafe bool IsDisposed()
        {
            return _NativeInstance == null;
        }
        public override unsafe bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeObjectBase29)obj)._NativeInstance;
            }
            return false;
        }
        public override unsafe int GetHashCode()
        {
            return (int)_NativeInstance;
        }
        protected virtual void Dispose(bool disposing)
        {
            ReleaseInstance();
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        ~NativeObjectBase29()
        {
            Dispose(false);
        }
        protected enum InitMode
        {
            Uninitialized = 0,
        }
    }
}
