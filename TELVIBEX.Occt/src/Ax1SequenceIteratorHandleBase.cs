/*
 * Wraps a native iterator pointer, frees it at most once through explicit Dispose or the
 * finalizer, and compares wrappers by that pointer. Both paths go through ReleaseNativeInstance,
 * which calls DeleteInstance only when _DeleteOnFinalize is set and then clears the pointer, so
 * IsDisposed turns true and later calls do nothing.
 */
namespace TELVIBEX.Occt
{
    /// <summary>
    /// Owns a pointer to a native iterator over a sequence of axes and releases it on disposal.
    /// </summary>
    public abstract class Ax1SequenceIteratorHandleBase : System.IDisposable
    {
        protected unsafe global::NativeSequenceOfAx1.Iterator* _NativeInstance;
        /// <summary>
        /// Despite its name this flag governs Dispose as well as the finalizer; when false the
        /// pointer is just dropped and the native iterator is left to whoever owns it.
        /// </summary>
        protected bool _DeleteOnFinalize = true;

        protected virtual unsafe void DeleteInstance()
        {
            global::NativeSequenceOfAx1.Iterator* instance = _NativeInstance;
            if (instance != null)
            {
                Module1.@delete((void*)instance, 8u);
                _NativeInstance = null;
            }
        }

        public unsafe Ax1SequenceIteratorHandleBase(global::NativeSequenceOfAx1.Iterator* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Leaves the pointer null, so the object counts as disposed and releasing it does nothing
        /// until a derived class sets _NativeInstance.
        /// </summary>
        public Ax1SequenceIteratorHandleBase(InitMode init)
        {
        }

        ~Ax1SequenceIteratorHandleBase()
        {
            Dispose(false);
        }

        private unsafe void ReleaseNativeInstance()
        {
            if (!IsDisposed())
            {
                if (_DeleteOnFinalize)
                    DeleteInstance();
                _NativeInstance = null;
            }
        }

        public unsafe bool IsDisposed()
        {
            return _NativeInstance == null;
        }

        /// <summary>
        /// Checks whether the object and the other object point to the same native pointer
        /// </summary>
        /// <param name="obj">the object to compare to</param>
        public override unsafe bool Equals(object obj)
        {
            if (this.GetType().IsInstanceOfType(obj))
            {
                System.GC.KeepAlive(this);
                return _NativeInstance == ((Ax1SequenceIteratorHandleBase)obj)._NativeInstance;
            }
            return false;
        }

        /// <summary>
        /// Truncates the address to int; equal pointers give equal hashes, matching Equals, and a
        /// disposed wrapper gives 0.
        /// </summary>
        public override unsafe int GetHashCode()
        {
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
