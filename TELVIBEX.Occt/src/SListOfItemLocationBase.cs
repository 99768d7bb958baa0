/*
 * Wraps a pointer to a native list of item locations, with a flag that says whether the wrapper
 * owns it. Dispose() and the finalizer share one path, Dispose(bool) to ReleaseInstance.
 * ReleaseInstance calls DeleteInstance only for owned lists and then nulls the pointer, so
 * IsDisposed turns true and a second release does nothing. Equality and hashing compare pointer
 * addresses, so wrappers of the same native list are equal.
 */
using System;

namespace TELVIBEX.Occt
{
    public abstract unsafe class SListOfItemLocationBase : IDisposable
    {
        protected global::TopLoc_SListOfItemLocation* _NativeInstance;
        protected bool _DeleteOnFinalize;

        protected virtual void DeleteInstance()
        {
            // Deletes the list through Module1.meb with the argument 1, then clears the pointer.
            global::TopLoc_SListOfItemLocation* instance = _NativeInstance;
            if (instance != null)
            {
                Module1.meb(instance, 1u);
                _NativeInstance = null;
            }
        }

        public SListOfItemLocationBase(global::TopLoc_SListOfItemLocation* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public SListOfItemLocationBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~SListOfItemLocationBase()
        {
            Dispose(false);
        }

        private void ReleaseInstance()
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
                return _NativeInstance == ((SListOfItemLocationBase)obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Low 32 bits of the address on a 64-bit process; 0 once released.
            return unchecked((int)(nint)_NativeInstance);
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

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }
}
