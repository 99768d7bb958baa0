/*
 * Wraps a pointer to a native collection iterator and a flag saying whether the wrapper owns it.
 * Dispose() and the finalizer both reach ReleaseInstance through Dispose(bool). ReleaseInstance
 * calls DeleteInstance only for owned iterators and then nulls the pointer, so a second release
 * does nothing. Equality and hashing compare the pointer's address.
 */
using System;

namespace TELVIBEX.Occt
{
    public abstract unsafe class CollectionIteratorBase : IDisposable
    {
        protected NativeCollection.Iterator* _NativeInstance;
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Frees the iterator block through Module1.delete, passing 8 as its size, and clears the
        /// pointer so a direct second call does nothing.
        /// </summary>
        protected virtual void DeleteInstance()
        {
            NativeCollection.Iterator* instance = _NativeInstance;
            if (instance != null)
            {
                Module1.delete(instance, 8u);
                _NativeInstance = null;
            }
        }

        public CollectionIteratorBase(NativeCollection.Iterator* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        ~CollectionIteratorBase()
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
                return _NativeInstance == ((CollectionIteratorBase)obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // On a 64-bit process the address is cut to its low 32 bits; a released wrapper hashes
            // to 0.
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

        protected enum InitMode
        {
            Uninitialized = 0,
        }
    }
}
