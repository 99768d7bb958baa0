/*
 * Holds a raw native pointer plus an ownership flag and releases it once, on Dispose or at
 * finalization. When the flag is set, DeleteInstance passes the pointer to Module1.nhx. In either
 * case the pointer is then cleared, so IsDisposed turns true and later releases do nothing.
 */
namespace TELVIBEX.Occt
{
    public abstract unsafe class NativeWrapper2 : System.IDisposable
    {
        protected global::AIS_ViewInputBuffer* _NativeInstance;
        protected bool _DeleteOnFinalize;

        public NativeWrapper2(global::AIS_ViewInputBuffer* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Starts with no pointer but with the delete flag set, so IsDisposed reports true until a
        /// derived class stores a pointer.
        /// </summary>
        public NativeWrapper2(NativeWrapper2.InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~NativeWrapper2()
        {
            Dispose(false);
        }

        protected virtual void DeleteInstance()
        {
            global::AIS_ViewInputBuffer* instance = _NativeInstance;
            if (instance != null)
            {
                Module1.nhx(instance, 1u);
                _NativeInstance = null;
            }
        }

        private void ReleaseNativeInstance()
        {
            if (_NativeInstance != null)
            {
                // Without the flag, the native object is left alone and only the wrapper's
                // reference is dropped.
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
                System.GC.KeepAlive(this);
                return _NativeInstance == ((NativeWrapper2)obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Uses the pointer's address truncated to int, so wrappers that Equals treats as equal
            // share a hash code.
            return (int)(nint)_NativeInstance;
        }

        protected virtual void Dispose(bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }

        public enum InitMode : int
        {
            Uninitialized = 0,
        }
    }
}
