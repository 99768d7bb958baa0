/*
 * Base for wrappers that hold a native surface-parameter array pointer, plus a flag that decides
 * whether cleanup deletes it. Dispose and the finalizer both reach CleanupRoutine. It calls
 * DeleteInstance only when the flag is set and then nulls the pointer, so later calls do nothing
 * and IsDisposed reports true. Equality and hashing use the pointer value.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public unsafe abstract partial class NativeObjectBase17 : IDisposable
    {
        protected NativeOnSurfParamsArray* _NativeInstance;

        protected bool _DeleteOnFinalize;

        public NativeObjectBase17(NativeOnSurfParamsArray* instance, [MarshalAs(UnmanagedType.U1)] Boolean deleteOnFinalize)
        {
            _NativeInstance = null;
            // Defaults are set first and then replaced by the arguments.
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        ~NativeObjectBase17()
        {
            Dispose(false);
        }

        private void CleanupRoutine()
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

        [return: MarshalAs(UnmanagedType.U1)]
        public Boolean IsDisposed()
        {
            return _NativeInstance == null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override Boolean Equals(Object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                // Equal when obj is an instance of this object's runtime type and holds the same
                // native pointer.
                return _NativeInstance == ((NativeObjectBase17) obj)._NativeInstance;
            }
            return false;
        }

        public override Int32 GetHashCode()
        {
            // Truncates the pointer to Int32, so equal pointers give equal hashes.
            return (Int32)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] Boolean disposing)
        {
            CleanupRoutine();
        }

        public void Dispose()
        {
            Dispose(true);
            // SuppressFinalize keeps the finalizer from running cleanup again after an explicit
            // Dispose.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        protected enum InitMode
        {
            Uninitialized = 0,
        }
    }
}
