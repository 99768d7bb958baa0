/*
 * Wraps a native NativeHExtSequence.Iterator pointer in a managed object that can be disposed or
 * finalized. The constructor stores the pointer and whether this wrapper owns it. Both Dispose and
 * the finalizer call __InternalFinalize. That method calls DeleteInstance only for owners and then
 * nulls the pointer, so the native iterator is released at most once. Wrappers compare and hash by
 * native address.
 */
namespace TELVIBEX.Occt
{
    public abstract class NativeHExtIteratorBase : System.IDisposable
    {
        protected unsafe TELVIBEX.Occt.NativeHExtSequence.Iterator* _NativeInstance;
        /// <summary>
        /// Chooses between freeing the native iterator on release and only dropping the pointer to
        /// it.
        /// </summary>
        protected bool _DeleteOnFinalize;
        /// <summary>
        /// Frees the iterator via Module1.delete and nulls the field; a null field makes the call a
        /// no-op.
        /// </summary>
        protected virtual unsafe void DeleteInstance()
        {
            var __ptr = (TELVIBEX.Occt.NativeHExtSequence.Iterator*)_NativeInstance;
            if (__ptr != null)
            {
                Module1.delete(__ptr, 8);
                _NativeInstance = null;
            }
        }
        /// <summary>
        /// The defaults are written and then replaced, so the final state is the given instance and
        /// deleteOnFinalize.
        /// </summary>
        public unsafe NativeHExtIteratorBase(TELVIBEX.Occt.NativeHExtSequence.Iterator* instance, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }
        ~NativeHExtIteratorBase()
        {
            __EnsureFinalized();
        }
        private void __EnsureFinalized()
        {
            __InternalFinalize();
        }
        /// <summary>
        /// The pointer is nulled even for non-owners, which makes IsDisposed true and makes any
        /// further call return immediately.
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
            // Null or a type outside this runtime type's hierarchy fails IsInstanceOfType and
            // gives false; otherwise the two native addresses are compared.
            if (GetType().IsInstanceOfType(obj))
            {
                System.GC.KeepAlive(this);
                return (_NativeInstance == ((TELVIBEX.Occt.NativeHExtIteratorBase)obj)._NativeInstance);
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Uses the native address converted to int, consistent with the address comparison in
        /// Equals.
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
        /// Dispose(true) does the release, SuppressFinalize avoids a second pass from the
        /// finalizer, and KeepAlive holds the wrapper alive through both.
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
        /// Creates a wrapper with no native iterator, so IsDisposed is true until a pointer is set;
        /// ownership starts as true.
        /// </summary>
        public unsafe NativeHExtIteratorBase(TELVIBEX.Occt.NativeHExtIteratorBase.InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
    }
}
