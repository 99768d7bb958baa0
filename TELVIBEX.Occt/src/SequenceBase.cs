/*
 * Base for sequence wrappers holding a NativeDoubleArray pointer and a flag that decides whether
 * cleanup deletes it. Dispose and the finalizer both run CleanupRoutine. It calls DeleteInstance
 * only when the flag is set and always nulls the pointer afterwards, so a second Dispose does
 * nothing and IsDisposed turns true. Equality and hashing go by the pointer value.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public unsafe abstract partial class SequenceBase : IDisposable
    {
        protected NativeDoubleArray* _NativeInstance;

        protected bool _DeleteOnFinalize;

        public SequenceBase(NativeDoubleArray* instance, [MarshalAs(UnmanagedType.U1)] Boolean deleteOnFinalize)
        {
            _NativeInstance = null;
            // Defaults are set first, then replaced by the arguments.
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Starts with no pointer and ownership on; IsDisposed reports true until a pointer is
        /// stored.
        /// </summary>
        public SequenceBase(SequenceBase.InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~SequenceBase()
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
                // Equal only when obj is an instance of this runtime type and wraps the same
                // pointer.
                return _NativeInstance == ((SequenceBase) obj)._NativeInstance;
            }
            return false;
        }

        public override Int32 GetHashCode()
        {
            // Truncates the pointer to Int32 for the hash.
            return (Int32)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] Boolean disposing)
        {
            CleanupRoutine();
        }

        public void Dispose()
        {
            Dispose(true);
            // Stops the finalizer from running cleanup a second time.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }
}
