/*
 * Base for the entity-owner array wrapper. It holds the native pointer and an ownership flag, and
 * releases the pointer at most once, from Dispose or from the finalizer. Release calls
 * DeleteInstance only when the flag is set, then nulls the pointer, so IsDisposed turns true and
 * repeated Dispose calls do nothing. Equals and GetHashCode use the pointer, so two wrappers over
 * one native array compare equal.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract unsafe partial class EntityOwnerArrayHandle : IDisposable
    {
        public enum InitMode
        {
            Uninitialized = 0
        }

        protected NativeEntityOwnerArray* _NativeInstance;
        protected bool _DeleteOnFinalize;

        public EntityOwnerArrayHandle(NativeEntityOwnerArray* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;

            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Starts empty, so IsDisposed is true until a pointer is assigned; the ownership flag
        /// defaults to true.
        /// </summary>
        public EntityOwnerArrayHandle(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~EntityOwnerArrayHandle()
        {
            Dispose(false);
        }

        private void ReleaseNativeInstance()
        {
            if (!IsDisposed())
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDisposed()
        {
            return _NativeInstance == null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Equals(Object obj)
        {
            // obj must be this wrapper's type or derived from it, and equality is then pointer
            // identity.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((EntityOwnerArrayHandle) obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return (int) _NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
