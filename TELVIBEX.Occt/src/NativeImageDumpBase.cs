/*
 * Holds a pointer to native image dump options plus an ownership flag and gives derived wrappers
 * disposal and pointer identity. Dispose(true) and the finalizer share ReleaseNativeInstance. That
 * method frees memory only for owning wrappers and always nulls the pointer, so a second release
 * is a no-op. No native destructor runs before the memory is freed.
 */
using System;

namespace TELVIBEX.Occt
{
    public abstract unsafe class NativeImageDumpBase : IDisposable
    {
        protected global::V3d_ImageDumpOptions* _NativeInstance;
        protected bool _DeleteOnFinalize;

        public NativeImageDumpBase(global::V3d_ImageDumpOptions* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public NativeImageDumpBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        protected virtual void DeleteInstance()
        {
            var instance = _NativeInstance;
            if (instance != null)
            {
                // Frees the block directly with the fixed argument 36u; nothing else is torn down
                // first.
                NativeMethods.OperatorDelete(instance, 36u);
                _NativeInstance = null;
            }
        }

        private void ReleaseNativeInstance()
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

        public bool IsDisposed()
        {
            return _NativeInstance == null;
        }

        public override bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                // Matches only if obj is an instance of this object's runtime type and holds the
                // same address. A null obj fails the type test and returns false.
                return _NativeInstance == ((NativeImageDumpBase)obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return (int)(long)_NativeInstance;
        }

        protected virtual void Dispose(bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~NativeImageDumpBase()
        {
            Dispose(false);
        }

        public enum InitMode
        {
            Uninitialized = 0
        }
    }
}
