/*
 * Owns the pointer to a native Bnd_Box2d array and releases it once, through Dispose or the
 * finalizer. DeleteInstance is called only when the wrapper was created as the owner.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract partial class NativeBox2dArrayBase : IDisposable
    {
        protected unsafe BndBox2dArrayNative* _NativeInstance;
        /// <summary>
        /// Starts true, so an object built with the InitMode constructor owns its instance by
        /// default.
        /// </summary>
        protected bool _DeleteOnFinalize = true;

        public unsafe NativeBox2dArrayBase(BndBox2dArrayNative* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Leaves the pointer null, so IsDisposed reports true until a derived class assigns one.
        /// </summary>
        public NativeBox2dArrayBase(InitMode init)
        {
        }

        ~NativeBox2dArrayBase()
        {
            Dispose(false);
        }

        private unsafe void ReleaseNative()
        {
            if (_NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                // Cleared after deletion, so a second Dispose or the finalizer finds null and does
                // nothing.
                _NativeInstance = null;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            return _NativeInstance == null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeBox2dArrayBase)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            // Hashes the pointer value, so wrappers that are equal under Equals share a hash; a
            // released wrapper hashes to 0.
            return (int)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNative();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }
}
