/*
 * Holds a native skydome background pointer together with a flag saying whether this wrapper must
 * free it. Dispose and the finalizer both route through ReleaseNativeInstance. That method
 * destroys and frees the object only when the flag is set, then clears the pointer, so a repeated
 * Dispose or a later finalizer does nothing. Equality and hashing use only the pointer address.
 */
using System;

namespace TELVIBEX.Occt
{
    public abstract unsafe class NativeHandleBase4 : IDisposable
    {
        protected global::Aspect_SkydomeBackground* _NativeInstance;
        protected bool _DeleteOnFinalize;

        public NativeHandleBase4(global::Aspect_SkydomeBackground* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Starts unbound, so IsDisposed is true, but marks ownership. A pointer a derived class
        /// stores later would therefore be freed on disposal.
        /// </summary>
        public NativeHandleBase4(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        protected virtual void DeleteInstance()
        {
            var instance = _NativeInstance;
            if (instance != null)
            {
                // The native destructor must run before OperatorDelete releases the memory it
                // works on.
                NativeMethods.Aspect_SkydomeBackground_Destroy(instance);
                NativeMethods.OperatorDelete(instance);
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
                return _NativeInstance == ((NativeHandleBase4)obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Keeps only the low 32 bits of the address, so for example 0x100000010 hashes to 16,
            // and distinct pointers can collide.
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

        ~NativeHandleBase4()
        {
            Dispose(false);
        }

        public enum InitMode
        {
            Uninitialized = 0
        }
    }
}
