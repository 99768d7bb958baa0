/*
 * Base for wrappers around a SequenceNative pointer, holding the pointer and a flag that decides
 * whether cleanup deletes it. Explicit Dispose and the finalizer both end in CleanupRoutine. It
 * deletes only when the flag is set, then nulls the pointer, so repeated calls do nothing and
 * IsDisposed becomes true. Equals and GetHashCode compare and hash the pointer value.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public unsafe abstract partial class NativeValueBase3 : IDisposable
    {
        protected SequenceNative* _NativeInstance;

        protected bool _DeleteOnFinalize;

        public NativeValueBase3(SequenceNative* instance, [MarshalAs(UnmanagedType.U1)] Boolean deleteOnFinalize)
        {
            _NativeInstance = null;
            // Defaults go in first and are then overwritten by the arguments.
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Leaves the pointer null with ownership on, so IsDisposed reports true until a derived
        /// class stores a pointer.
        /// </summary>
        public NativeValueBase3(NativeValueBase3.InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~NativeValueBase3()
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
                // Matches only when obj is an instance of this runtime type and wraps the same
                // pointer.
                return _NativeInstance == ((NativeValueBase3) obj)._NativeInstance;
            }
            return false;
        }

        public override Int32 GetHashCode()
        {
            // The hash is the pointer truncated to Int32.
            return (Int32)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] Boolean disposing)
        {
            CleanupRoutine();
        }

        public void Dispose()
        {
            Dispose(true);
            // Prevents the finalizer from repeating cleanup once Dispose has run.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }
}
