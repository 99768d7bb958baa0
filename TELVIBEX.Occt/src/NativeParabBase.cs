/*
 * Ties the lifetime of a native gp_Parab to this managed object. Ownership is fixed at
 * construction by deleteOnFinalize. When the wrapper is released, ReleaseNativeInstance calls
 * DeleteInstance only for owned pointers, then sets the pointer to null. Every later Dispose,
 * finalizer run or IsDisposed check sees that null, so release happens at most once per wrapper.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract class NativeParabBase : IDisposable
    {
        protected unsafe global::gp_Parab* _NativeInstance;
        protected bool _DeleteOnFinalize;

        public unsafe NativeParabBase(global::gp_Parab* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public unsafe NativeParabBase(InitMode init)
        {
            // No native object yet; ownership defaults to true, so a pointer a derived class
            // assigns later is released with the wrapper.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~NativeParabBase()
        {
            Dispose(false);
        }

        public enum InitMode
        {
            Uninitialized = 0
        }

        protected virtual unsafe void DeleteInstance()
        {
            if (_NativeInstance != null)
            {
                Module1.aiop(_NativeInstance);
                _NativeInstance = null;
            }
        }

        private unsafe void ReleaseNativeInstance()
        {
            if (_NativeInstance == null)
            {
                return;
            }
            // Borrowed pointers skip DeleteInstance; the native memory stays with whoever created
            // it.
            if (_DeleteOnFinalize)
            {
                DeleteInstance();
            }
            _NativeInstance = null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            return _NativeInstance == null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            // The check uses the runtime type of this object, so obj must be the same class or a
            // subclass of it.
            if (!GetType().IsInstanceOfType(obj))
            {
                return false;
            }
            GC.KeepAlive(this);
            return _NativeInstance == ((NativeParabBase)obj)._NativeInstance;
        }

        public override unsafe int GetHashCode()
        {
            return (int)(nint)_NativeInstance;
        }

        /// <summary>
        /// The disposing flag is ignored: explicit disposal and finalization release the pointer
        /// the same way.
        /// </summary>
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
