/*
 * Base for 2D sequence wrappers holding a NativeSequence2d pointer and a flag that decides whether
 * cleanup deletes it. Explicit Dispose and the finalizer share CleanupRoutine. It deletes only
 * when the flag is set and then nulls the pointer, so later calls do nothing and IsDisposed
 * reports true. Equality and hashing depend only on the pointer value.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public unsafe abstract partial class SequenceBase2d : IDisposable
    {
        protected NativeSequence2d* _NativeInstance;

        protected bool _DeleteOnFinalize;

        public SequenceBase2d(NativeSequence2d* instance, [MarshalAs(UnmanagedType.U1)] Boolean deleteOnFinalize)
        {
            _NativeInstance = null;
            // Defaults go in first and are then overwritten by the arguments.
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Leaves the pointer null with ownership on, so the object reads as disposed until a
        /// pointer is set.
        /// </summary>
        public SequenceBase2d(SequenceBase2d.InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~SequenceBase2d()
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
                // Requires obj to be an instance of this runtime type holding the same pointer.
                return _NativeInstance == ((SequenceBase2d) obj)._NativeInstance;
            }
            return false;
        }

        public override Int32 GetHashCode()
        {
            // The pointer, truncated to Int32, serves as the hash.
            return (Int32)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] Boolean disposing)
        {
            CleanupRoutine();
        }

        public void Dispose()
        {
            Dispose(true);
            // Keeps the finalizer from repeating cleanup after Dispose.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }
}
