/*
 * Owns or borrows a pointer to a native NCollection_BaseList iterator and releases it through the
 * standard dispose pattern. Dispose(true) and the finalizer's Dispose(false) both end in
 * ReleaseNativeInstance. That method calls DeleteInstance only for owned pointers and then clears
 * the field. Once the field is cleared, IsDisposed is true and any further disposal is a no-op.
 * Equals and GetHashCode work on the pointer value.
 */
namespace TELVIBEX.Occt
{
    public abstract unsafe class BaseListIteratorHandle : global::System.IDisposable
    {
        protected global::NCollection_BaseList.Iterator* _NativeInstance;
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Frees the native iterator through Module1.delete with a fixed constant and clears the
        /// field; the null check makes a second call harmless. Derived classes may override this to
        /// release differently.
        /// </summary>
        protected virtual void DeleteInstance()
        {
            var inst = _NativeInstance;
            if (inst != null)
            {
                Module1.delete((void*)inst, 8u);
                _NativeInstance = null;
            }
        }

        public BaseListIteratorHandle(global::NCollection_BaseList.Iterator* instance, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Creates an empty handle: null pointer, with ownership on, so a pointer stored later is
        /// deleted on release. The init argument is not read.
        /// </summary>
        public BaseListIteratorHandle(BaseListIteratorHandle.InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~BaseListIteratorHandle()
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
            if (GetType().IsInstanceOfType(obj))
            {
                System.GC.KeepAlive(this);
                return _NativeInstance == ((BaseListIteratorHandle)obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return (int)_NativeInstance;
        }

        protected virtual void Dispose([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
        {
            // The disposing flag is not consulted, so the finalizer and an explicit Dispose
            // release in exactly the same way.
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
            // Keeps this object reachable until Dispose returns, so the finalizer cannot run while
            // the native object is being released.
            System.GC.KeepAlive(this);
        }

        public enum InitMode : int
        {
            Uninitialized = 0,
        }
    }
}
