/*
 * Wraps a pointer to a native item location with an ownership flag. The finalizer and Dispose()
 * both route through Dispose(bool) to ReleaseInstance. ReleaseInstance calls DeleteInstance only
 * when the wrapper owns the object and then nulls the pointer, so repeated releases do nothing and
 * IsDisposed turns true. Equality and hashing use the pointer's address, not the native contents.
 */
using System;

namespace TELVIBEX.Occt
{
    public abstract unsafe class ItemLocationBase : IDisposable
    {
        protected global::TopLoc_ItemLocation* _NativeInstance;
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Tears the native object down in two steps, first Module1.mgl on it viewed as a
        /// NativeObject, then Module1.aiop, and nulls the pointer afterwards.
        /// </summary>
        protected virtual void DeleteInstance()
        {
            global::TopLoc_ItemLocation* instance = _NativeInstance;
            if (instance != null)
            {
                Module1.mgl((opencascade.NativeObject*)instance);
                Module1.aiop(instance);
                _NativeInstance = null;
            }
        }

        public ItemLocationBase(global::TopLoc_ItemLocation* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Leaves no native object behind the wrapper, so IsDisposed is true from the start.
        /// </summary>
        public ItemLocationBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~ItemLocationBase()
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
                return _NativeInstance == ((ItemLocationBase)obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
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
