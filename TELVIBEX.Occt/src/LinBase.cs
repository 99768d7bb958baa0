namespace TELVIBEX.Occt
{
    /// <summary>
    /// Base class that holds a native 'gp_Lin' instance and releases it on dispose or finalization.
    /// </summary>
    unsafe public abstract class LinBase : global::System.IDisposable
    {
        /// <summary>
        /// Tells how an instance is initialized.
        /// </summary>
        public enum InitMode : int
        {
            Uninitialized = 0,
        }

        /// <summary>
        /// Null once released or never bound.
        /// </summary>
        private protected global::gp_Lin* _NativeInstance;
        /// <summary>
        /// False means a borrowed pointer that the caller must keep alive for longer than this
        /// wrapper.
        /// </summary>
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Binds to native instance of type 'gp_Lin'
        /// </summary>
        /// <param name="instance">native instance to bind to this OO instance</param>
        /// <param name="deleteOnFinalize">flag telling if the native instance is deleted when this instance is released</param>
        internal LinBase(global::gp_Lin* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Creates an instance that is not bound to any native instance.
        /// </summary>
        public LinBase(InitMode init)
        {
            _NativeInstance = null;
            // Starts as owner, so a pointer stored later is deleted on release.
            _DeleteOnFinalize = true;
        }

        ~LinBase()
        {
            Dispose(false);
        }

        protected virtual void DeleteInstance()
        {
            global::gp_Lin* instance = _NativeInstance;
            if (instance != null)
            {
                Module1.aiop((void*)instance);
                _NativeInstance = null;
            }
        }

        private void ReleaseNativeInstance()
        {
            if (_NativeInstance != null)
            {
                // Borrowed objects are only forgotten, never deleted.
                if (_DeleteOnFinalize)
                    DeleteInstance();
                // Cleared either way, so IsDisposed becomes true and a repeated Dispose does
                // nothing.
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
                global::System.GC.KeepAlive(this);
                return _NativeInstance == ((LinBase)obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Only the low 32 bits of the pointer remain on 64-bit processes. A disposed wrapper
            // hashes to 0.
            return (int)(long)_NativeInstance;
        }

        protected virtual void Dispose(bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            global::System.GC.SuppressFinalize(this);
            global::System.GC.KeepAlive(this);
        }
    }
}
