/*
 * Gives the real-array wrapper its ownership and lifetime handling over a NativeRealArrayHandle
 * pointer. Release deletes the native array through DeleteInstance only when _DeleteOnFinalize is
 * set and clears the pointer either way, so Dispose can be called repeatedly, and the finalizer
 * takes the same path. Equality and hashing use the native address, so two wrappers over one array
 * compare equal.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract partial class NativeRealArrayBase : IDisposable
    {
        protected unsafe NativeRealArrayHandle* _NativeInstance;

        protected bool _DeleteOnFinalize;

        public unsafe NativeRealArrayBase(NativeRealArrayHandle* instance, [MarshalAs (UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        private unsafe void ReleaseNativeInstance ()
        {
            // n1 is 0 only while a pointer is held; owned blocks are deleted and borrowed ones are
            // just dropped.
            int n1;
            if (this != null && _NativeInstance != null)
            {
                n1 = 0;
            }
            else
            {
                n1 = 1;
            }
            if ((Byte)n1 == 0)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }

        [return: MarshalAs (UnmanagedType.U1)]
        public unsafe bool IsDisposed ()
        {
            int n1;
            if (this != null && _NativeInstance != null)
            {
                n1 = 0;
            }
            else
            {
                n1 = 1;
            }
            return (Byte)n1 != 0;
        }

        [return: MarshalAs (UnmanagedType.U1)]
        public override unsafe bool Equals (object obj)
        {
            // obj must be of this runtime type or derived from it and hold the same address.
            if (GetType().IsInstanceOfType(obj))
            {
                bool result = (IntPtr)_NativeInstance == (IntPtr)((NativeRealArrayBase)obj)._NativeInstance;
                GC.KeepAlive(this);
                return result;
            }
            return false;
        }

        public override unsafe int GetHashCode ()
        {
            return (int)_NativeInstance;
        }

        protected virtual void Dispose ([MarshalAs (UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose ()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~NativeRealArrayBase()
        {
            Dispose(false);
        }

        public unsafe NativeRealArrayBase(NativeRealArrayBase.InitMode init)
        {
            // Builds a wrapper with no pointer, which IsDisposed reports as disposed until one is
            // stored.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }

    }

}
