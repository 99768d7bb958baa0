/*
 * Base wrapper that holds a pointer to a native object and decides whether to delete it when
 * released. Release runs through Dispose or the finalizer and clears the pointer, so later
 * releases and IsDisposed see the object as gone. Equality and hashing are both based on that
 * pointer.
 */
using System;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt
{
    public abstract partial class NativeObject7 : IDisposable
    {
        public enum InitMode
        {
            Uninitialized = 0
        }
        protected unsafe NativeHandle *_NativeInstance;
        /// <summary>
        /// When false, releasing only clears the pointer and DeleteInstance is skipped.
        /// </summary>
        protected bool _DeleteOnFinalize;
        public unsafe NativeObject7(NativeHandle *instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }
        ~NativeObject7()
        {
            ReleaseOnFinalize();
        }
        void ReleaseOnFinalize()
        {
            ReleaseNativeInstance();
        }
        unsafe void ReleaseNativeInstance()
        {
            // Runs only while a pointer is held, so a second release does nothing.
            if((byte)(((this != null) && (_NativeInstance != null)) ? 0 : 1) == 0)
            {
                if(_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                
                _NativeInstance = null;
            }
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            return (byte)(((this == null) || (_NativeInstance == null)) ? 1 : 0) != 0;
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            // obj must be of this object's runtime type or a subtype, and two wrappers are equal
            // when they hold the same native address.
            if(this.GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return (byte)(((nint)_NativeInstance == (nint)((NativeObject7)(obj))._NativeInstance) ? 1 : 0) != 0;
            }
            
            return false;
        }
        public override unsafe int GetHashCode()
        {
            // Uses the address truncated to int, so objects that compare Equal also share a hash.
            return (int)_NativeInstance;
        }
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }
        public void Dispose()
        {
            // After releasing, the finalizer is suppressed so the native object is not released a
            // second time later.
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        /// <summary>
        /// Leaves the pointer null, so IsDisposed returns true until a derived class assigns one.
        /// </summary>
        public unsafe NativeObject7(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
    }
}
