/*
 * Owns or borrows a pointer to a native NCollection_CellFilter_InspectorXYZ and releases it
 * through the standard dispose pattern. Explicit Dispose and the finalizer both call
 * Dispose(bool), which forwards to ReleaseNativeInstance. That method deletes the native object
 * only for owning handles and always clears the pointer, so IsDisposed becomes true and a second
 * disposal is a no-op. Equality and hashing compare the stored address.
 */
namespace TELVIBEX.Occt
{
    public abstract unsafe class CellFilterXYZHandle : global::System.IDisposable
    {
        protected global::NCollection_CellFilter_InspectorXYZ* _NativeInstance;
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Frees through Module1.delete with a fixed constant; the null check and the reset keep a
        /// repeated call harmless.
        /// </summary>
        protected virtual void DeleteInstance()
        {
            var inst = _NativeInstance;
            if (inst != null)
            {
                Module1.delete((void*)inst, 1u);
                _NativeInstance = null;
            }
        }

        public CellFilterXYZHandle(global::NCollection_CellFilter_InspectorXYZ* instance, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Empty handle with a null pointer and ownership on; the init argument is not read.
        /// </summary>
        public CellFilterXYZHandle(CellFilterXYZHandle.InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~CellFilterXYZHandle()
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
                return _NativeInstance == ((CellFilterXYZHandle)obj)._NativeInstance;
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
            // Placed last so the object stays reachable until release is complete.
            System.GC.KeepAlive(this);
        }

        public enum InitMode : int
        {
            Uninitialized = 0,
        }
    }
}
