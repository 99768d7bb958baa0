/*
 * Owns or borrows a pointer to a native NCollection_BasePointerVector and frees it through the
 * usual dispose pattern. Both Dispose() and the finalizer reach ReleaseNativeInstance. That method
 * runs DeleteInstance only when _DeleteOnFinalize is true and always nulls the pointer, so
 * IsDisposed turns true and repeated disposal is harmless. Two handles are Equal when they hold
 * the same address, and the hash is that address cast to int.
 */
namespace TELVIBEX.Occt
{
    public abstract unsafe class BasePointerVectorHandle : global::System.IDisposable
    {
        protected global::NCollection_BasePointerVector* _NativeInstance;
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Release runs Module1.aiou on the typed pointer and then Module1.aiop on the same address
        /// as a raw pointer, in that order, before clearing the field. A null pointer skips both
        /// calls.
        /// </summary>
        protected virtual void DeleteInstance()
        {
            var inst = _NativeInstance;
            if (inst != null)
            {
                Module1.aiou(inst);
                Module1.aiop((void*)inst);
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// deleteOnFinalize decides ownership. True means this handle deletes the native vector on
        /// release; false means it only drops the pointer.
        /// </summary>
        public BasePointerVectorHandle(global::NCollection_BasePointerVector* instance, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Empty handle: null pointer with ownership on; the init value is ignored.
        /// </summary>
        public BasePointerVectorHandle(BasePointerVectorHandle.InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~BasePointerVectorHandle()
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
            // The type test rejects null and unrelated types before the cast, so the cast below
            // cannot throw.
            if (GetType().IsInstanceOfType(obj))
            {
                System.GC.KeepAlive(this);
                return _NativeInstance == ((BasePointerVectorHandle)obj)._NativeInstance;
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
            // Holds this object alive to the end of Dispose, so finalization cannot overlap it.
            System.GC.KeepAlive(this);
        }

        public enum InitMode : int
        {
            Uninitialized = 0,
        }
    }
}
