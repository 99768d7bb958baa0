/*
 * Holds a pointer to a native array and releases it through one path shared by Dispose and the
 * finalizer. ReleaseInstance calls DeleteInstance only if the wrapper was built as owner, then
 * nulls the pointer, so repeated releases are harmless. Two wrappers are equal when they hold the
 * same address, and the hash is that address cut to an int. InitMode is declared here but no
 * constructor in this class takes it.
 */
#pragma warning disable CS0109
using System;

namespace TELVIBEX.Occt
{
    public abstract partial class NativeHandleBase18 : IDisposable
    {
        protected unsafe NativeXYZArray* _NativeInstance;
        /// <summary>
        /// When false, releasing drops the pointer without calling DeleteInstance.
        /// </summary>
        protected bool _DeleteOnFinalize;
        public unsafe NativeHandleBase18(NativeXYZArray* instance, bool deleteOnFinalize)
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
                return _NativeInstance == ((NativeHandleBase18)obj)._NativeInstance;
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
            // Once released, the finalizer has nothing left to do, so it is skipped.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        ~NativeHandleBase18()
        {
            Dispose(false);
        }
        protected enum InitMode
        {
            Uninitialized = 0,
        }
    }
}
