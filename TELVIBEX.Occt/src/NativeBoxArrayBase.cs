/*
 * Manages the lifetime of a native Bnd_Box array pointer for its wrappers. Release happens once
 * and deletes only when the wrapper owns the instance. Equals and GetHashCode compare wrappers by
 * the address they hold.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract partial class NativeBoxArrayBase : IDisposable
    {
        protected unsafe BndBoxArrayNative* _NativeInstance;
        protected bool _DeleteOnFinalize = true;

        public unsafe NativeBoxArrayBase(BndBoxArrayNative* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Creates a wrapper with no native object; _NativeInstance stays null and the ownership
        /// flag keeps its default of true.
        /// </summary>
        public NativeBoxArrayBase(InitMode init)
        {
        }

        ~NativeBoxArrayBase()
        {
            Dispose(false);
        }

        private unsafe void ReleaseNative()
        {
            if (_NativeInstance != null)
            {
                // A borrowed pointer is left alone; only an owner calls DeleteInstance.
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
            return _NativeInstance == null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            // Identity is the native address, so two wrappers over the same object are equal even
            // when they are distinct managed objects.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeBoxArrayBase)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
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
