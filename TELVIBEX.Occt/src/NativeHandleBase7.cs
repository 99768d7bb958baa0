/*
 * Wraps a raw NativePPointSequence pointer together with an ownership flag. Dispose and the
 * finalizer both release the native object through DeleteInstance, but only when the wrapper owns
 * it. Equality and hashing follow the pointer value.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
#pragma warning disable

namespace TELVIBEX.Occt
{
    public abstract partial class NativeHandleBase7: IDisposable
    {
        protected unsafe global::NativePPointSequence* _NativeInstance;

        protected bool _DeleteOnFinalize;

        public unsafe NativeHandleBase7(global::NativePPointSequence* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;

            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Produces an empty wrapper whose IsDisposed stays true until _NativeInstance is assigned.
        /// The mode argument is not read.
        /// </summary>
        public unsafe NativeHandleBase7(NativeHandleBase7.InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        private unsafe void SafeDispose()
        {
            // The pointer is cleared even for a borrowed object, so repeated Dispose calls do
            // nothing and IsDisposed then reports true.
            if(this != null && _NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }

                _NativeInstance = null;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            return this == null || _NativeInstance == null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            // A null obj, or one of another type, gives false. Two wrappers around the same native
            // pointer are equal.
            if(this.GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                unsafe { return _NativeInstance == ((NativeHandleBase7)obj)._NativeInstance; }
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            // The cast keeps only the low 32 bits of the address in a 64-bit process, yet equal
            // pointers still give equal hashes.
            unsafe { return (int)_NativeInstance; }
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            SafeDispose();
        }

        public void Dispose()
        {
            Dispose(true);
            // Stops the finalizer from running after an explicit dispose. KeepAlive holds the
            // wrapper reachable until this point.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~NativeHandleBase7()
        {
            Dispose(false);
        }

        public enum InitMode
        {
            Uninitialized,
        };

    }
}
