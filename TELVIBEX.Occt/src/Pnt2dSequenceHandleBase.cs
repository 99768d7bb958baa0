namespace TELVIBEX.Occt
{
    /// <summary>
    /// Owns a pointer to a native sequence of 2d point arrays and releases it on disposal.
    /// </summary>
    public abstract partial class Pnt2dSequenceHandleBase : System.IDisposable
    {
        protected unsafe global::NativeSequenceOfArray1OfPnt2d* _NativeInstance;
        /// <summary>
        /// Defaults to owning. The InitMode constructor keeps true with a null pointer, so
        /// IsDisposed reports true for such a wrapper.
        /// </summary>
        protected bool _DeleteOnFinalize = true;

        public unsafe Pnt2dSequenceHandleBase(global::NativeSequenceOfArray1OfPnt2d* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public Pnt2dSequenceHandleBase(InitMode init)
        {
        }

        ~Pnt2dSequenceHandleBase()
        {
            Dispose(false);
        }

        private unsafe void ReleaseNativeInstance()
        {
            // A null pointer means the handle is already released, so a second Dispose, or the
            // finalizer after Dispose, does nothing.
            if (!IsDisposed())
            {
                // Native memory is freed only when this wrapper owns it, but the pointer is nulled
                // either way.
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
                return _NativeInstance == ((Pnt2dSequenceHandleBase)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            // Truncates the address to int. After disposal the pointer is null and the hash
            // becomes 0, so remove the wrapper from hash-based collections before disposing.
            return (int)(nint)_NativeInstance;
        }

        protected virtual void Dispose(bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            // The release is already done, so the finalizer must not repeat it. The KeepAlive
            // below keeps the object alive until Dispose(true) has finished.
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }

        public enum InitMode : int
        {
            Uninitialized = 0,
        }
    }
}
