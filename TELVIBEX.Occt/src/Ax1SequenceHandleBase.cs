namespace TELVIBEX.Occt
{
    /// <summary>
    /// Owns a pointer to a native sequence of axes and releases it on disposal.
    /// </summary>
    public abstract partial class Ax1SequenceHandleBase : System.IDisposable
    {
        protected unsafe global::NativeSequenceOfAx1* _NativeInstance;
        /// <summary>
        /// Owning is the default. A wrapper built through InitMode keeps true but starts with a
        /// null pointer, so it counts as disposed.
        /// </summary>
        protected bool _DeleteOnFinalize = true;

        public unsafe Ax1SequenceHandleBase(global::NativeSequenceOfAx1* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public Ax1SequenceHandleBase(InitMode init)
        {
        }

        ~Ax1SequenceHandleBase()
        {
            Dispose(false);
        }

        private unsafe void ReleaseNativeInstance()
        {
            // Nothing happens once the pointer is null, so repeated Dispose calls and the
            // finalizer are harmless.
            if (!IsDisposed())
            {
                // The native sequence is deleted only if this wrapper owns it, and the pointer is
                // cleared in both cases.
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
                return _NativeInstance == ((Ax1SequenceHandleBase)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            // Truncates the address to int. A disposed wrapper hashes to 0, so its hash changes on
            // disposal.
            return (int)(nint)_NativeInstance;
        }

        protected virtual void Dispose(bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            // The finalizer is skipped because release already happened. KeepAlive keeps the
            // object alive through the explicit release.
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }

        public enum InitMode : int
        {
            Uninitialized = 0,
        }
    }
}
