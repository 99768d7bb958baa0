/*
 * Gives a native NativeExtStringSequence.Iterator a managed, disposable owner. The pointer and the
 * ownership flag come from a constructor and are not changed until release. Release runs through
 * __InternalFinalize from either Dispose or the finalizer. It deletes the native iterator only
 * when _DeleteOnFinalize is set and always nulls the pointer, so the later of the two paths finds
 * nothing to do. Equals and GetHashCode use the stored native address.
 */
namespace TELVIBEX.Occt
{
    public abstract class NativeExtStringIteratorBase : System.IDisposable
    {
        protected unsafe TELVIBEX.Occt.NativeExtStringSequence.Iterator* _NativeInstance;
        /// <summary>
        /// True means this wrapper frees the native iterator on release; false means it only lets
        /// go of the pointer.
        /// </summary>
        protected bool _DeleteOnFinalize;
        /// <summary>
        /// Calls Module1.delete on the iterator and clears the field; with a null pointer neither
        /// happens, so repeated calls do nothing.
        /// </summary>
        protected virtual unsafe void DeleteInstance()
        {
            var __ptr = (TELVIBEX.Occt.NativeExtStringSequence.Iterator*)_NativeInstance;
            if (__ptr != null)
            {
                Module1.delete(__ptr, 8);
                _NativeInstance = null;
            }
        }
        /// <summary>
        /// The defaults assigned first are overwritten, leaving the caller's pointer and ownership
        /// choice in place.
        /// </summary>
        public unsafe NativeExtStringIteratorBase(TELVIBEX.Occt.NativeExtStringSequence.Iterator* instance, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }
        ~NativeExtStringIteratorBase()
        {
            __EnsureFinalized();
        }
        private void __EnsureFinalized()
        {
            __InternalFinalize();
        }
        /// <summary>
        /// After this runs, _NativeInstance is null whether or not deletion happened, so IsDisposed
        /// turns true and a second call returns without work.
        /// </summary>
        private unsafe void __InternalFinalize()
        {
            var fin = ((this is null) || (_NativeInstance == null));
            if (!fin)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            var __CSRet = ((this is null) || (_NativeInstance == null));
            return __CSRet;
        }
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            // IsInstanceOfType rejects null and unrelated types, which gives false; matching
            // wrappers are equal exactly when they hold the same native address.
            if (GetType().IsInstanceOfType(obj))
            {
                System.GC.KeepAlive(this);
                return (_NativeInstance == ((TELVIBEX.Occt.NativeExtStringIteratorBase)obj)._NativeInstance);
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Hashes the native address cast to int, in line with Equals comparing addresses.
        /// </summary>
        public override unsafe int GetHashCode()
        {
            var __CSRet = (int)_NativeInstance;
            return __CSRet;
        }
        protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
        {
            __InternalFinalize();
        }
        /// <summary>
        /// Releases through Dispose(true), suppresses the now redundant finalizer, and uses
        /// KeepAlive to keep the wrapper reachable until those calls complete.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }
        public enum InitMode
        {
            Uninitialized,
        }
        /// <summary>
        /// Produces a wrapper with no native iterator yet: IsDisposed is true, and ownership
        /// defaults to true for any pointer stored later.
        /// </summary>
        public unsafe NativeExtStringIteratorBase(TELVIBEX.Occt.NativeExtStringIteratorBase.InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
    }
}
