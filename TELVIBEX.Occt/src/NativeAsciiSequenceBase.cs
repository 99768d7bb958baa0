/*
 * Holds a pointer to a native NativeAsciiSequence for a managed wrapper and controls when it is
 * released. The constructor fixes the pointer and whether the wrapper owns it. Dispose and the
 * finalizer both end in __InternalFinalize. That method calls DeleteInstance only for owning
 * wrappers and then nulls the pointer, so release happens at most once. Equality and hashing use
 * the native address, not the managed reference.
 */
namespace TELVIBEX.Occt
{
    public abstract partial class NativeAsciiSequenceBase : System.IDisposable
    {
        protected unsafe TELVIBEX.Occt.NativeAsciiSequence* _NativeInstance;
        /// <summary>
        /// Decides whether finalization or Dispose deletes the native sequence or only forgets it.
        /// </summary>
        protected bool _DeleteOnFinalize;
        /// <summary>
        /// The defaults written first are replaced straight away by the two arguments.
        /// </summary>
        public unsafe NativeAsciiSequenceBase(TELVIBEX.Occt.NativeAsciiSequence* instance, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }
        ~NativeAsciiSequenceBase()
        {
            __EnsureFinalized();
        }
        private void __EnsureFinalized()
        {
            __InternalFinalize();
        }
        /// <summary>
        /// Nulling _NativeInstance even for non-owning wrappers makes IsDisposed true afterwards
        /// and turns later calls into no-ops.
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
            // A null obj fails IsInstanceOfType and gives false; a match compares the two native
            // addresses.
            if (GetType().IsInstanceOfType(obj))
            {
                System.GC.KeepAlive(this);
                return (_NativeInstance == ((TELVIBEX.Occt.NativeAsciiSequenceBase)obj)._NativeInstance);
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Converts the native address to int so that hashing agrees with the address-based Equals.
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
        /// The pointer is released first, then the finalizer is suppressed; KeepAlive stops the
        /// wrapper from being collected before these calls finish.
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
        /// Leaves the wrapper without a native sequence, so IsDisposed reports true until a pointer
        /// is assigned.
        /// </summary>
        public unsafe NativeAsciiSequenceBase(TELVIBEX.Occt.NativeAsciiSequenceBase.InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
    }
}
