/*
 * Holds a native pointer together with a flag saying whether this wrapper owns it. Dispose and the
 * finalizer both go through ReleaseNativeInstance. That method calls DeleteInstance only for owned
 * pointers, then clears the pointer, so later releases do nothing.
 */
using System;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt
{
    public abstract unsafe partial class NativeArray2Base : IDisposable
    {
        protected NativePointOnSurfArray2Handle* _NativeInstance;
        protected bool _DeleteOnFinalize = true;
        
        public NativeArray2Base(NativePointOnSurfArray2Handle* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }
        
        /// <summary>
        /// Leaves the pointer null, so IsDisposed returns true until something assigns it.
        /// </summary>
        public NativeArray2Base(InitMode init)
        {
        }
        
        public enum InitMode
        {
            Uninitialized = 0,
        }
        
        private void ReleaseNativeInstance()
        {
            if (_NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                // The pointer is cleared even when it is not owned, which makes a repeated release
                // a no-op.
                _NativeInstance = null;
            }
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDisposed()
        {
            return _NativeInstance == null;
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Equals(object obj)
        {
            // Accepts only obj of this object's runtime type or a type derived from it, so null
            // gives false. Two wrappers are equal when they share the same native address.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeArray2Base)obj)._NativeInstance;
            }
            return false;
        }
        
        public override int GetHashCode()
        {
            // Keeps the low 32 bits of the address, so a disposed wrapper hashes to 0.
            return unchecked((int)(long)_NativeInstance);
        }
        
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }
        
        public void Dispose()
        {
            Dispose(true);
            // Stops the finalizer from releasing the instance a second time.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~NativeArray2Base()
        {
            Dispose(false);
        }
    }
}
