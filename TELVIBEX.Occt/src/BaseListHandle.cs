/*
 * Wraps a pointer to a native NCollection_BaseList and ties its lifetime to the managed object
 * through IDisposable and a finalizer. The pointer and an ownership flag are set at construction.
 * Dispose() and the finalizer both go through Dispose(bool) into ReleaseNativeInstance, which
 * calls DeleteInstance only when the flag is set and then nulls the pointer. After that, a
 * repeated disposal does nothing and IsDisposed reports true. Equality and hashing both come from
 * the pointer value.
 */
namespace TELVIBEX.Occt
{
    public abstract unsafe partial class BaseListHandle : global::System.IDisposable
    {
        /// <summary>
        /// Parameterless constructor for derived classes; it delegates to the InitMode form, so it
        /// starts with a null pointer and ownership on.
        /// </summary>
        protected BaseListHandle() : this(BaseListHandle.InitMode.Uninitialized) { }

        protected global::NCollection_BaseList* _NativeInstance;
        /// <summary>
        /// When false, the native object belongs elsewhere, and release only forgets the pointer
        /// without deleting it.
        /// </summary>
        protected bool _DeleteOnFinalize;

        public BaseListHandle(global::NCollection_BaseList* instance, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public BaseListHandle(BaseListHandle.InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~BaseListHandle()
        {
            Dispose(false);
        }

        private void ReleaseNativeInstance()
        {
            if (_NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                // The pointer is cleared even when nothing was deleted, so a borrowing handle also
                // reads as disposed afterwards.
                _NativeInstance = null;
            }
        }

        [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public bool IsDisposed()
        {
            return _NativeInstance == null;
        }

        [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public override bool Equals(object obj)
        {
            // Accepts obj only if it is this object's runtime type or derives from it, so null
            // gives false; a base-typed handle can equal a derived one while the reverse call
            // returns false.
            if (GetType().IsInstanceOfType(obj))
            {
                System.GC.KeepAlive(this);
                return _NativeInstance == ((BaseListHandle)obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return (int)_NativeInstance;
        }

        protected virtual void Dispose([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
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
