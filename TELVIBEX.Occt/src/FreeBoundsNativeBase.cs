/*
 * Holds a native ShapeFix_FreeBounds pointer behind IDisposable, together with a flag that decides
 * whether releasing deletes it. Dispose(true) and the finalizer's Dispose(false) reach the same
 * Release step, which clears the pointer either way. IsDisposed, Equals and GetHashCode all read
 * that one pointer field.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract unsafe class FreeBoundsNativeBase : IDisposable
    {
        protected global::ShapeFix_FreeBounds* _NativeInstance;
        protected bool _DeleteOnFinalize;

        protected virtual void DeleteInstance()
        {
            var instance = _NativeInstance;
            if (instance != null)
            {
                Module1.aasr(instance);
                Module1.aiop(instance);
                _NativeInstance = null;
            }
        }

        public FreeBoundsNativeBase(global::ShapeFix_FreeBounds* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// No native object yet, but ownership is on, so anything assigned later is deleted when
        /// released.
        /// </summary>
        public FreeBoundsNativeBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~FreeBoundsNativeBase()
        {
            Dispose(false);
        }

        private void Release()
        {
            if (_NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                // Cleared even when not owned, so IsDisposed reports true afterwards.
                _NativeInstance = null;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDisposed()
        {
            return _NativeInstance == null;
        }

        public override bool Equals(object obj)
        {
            // IsInstanceOfType is false for null and for unrelated types, so those compare unequal
            // without reaching the cast.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((FreeBoundsNativeBase)obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return (int)(nint)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            Release();
        }

        public void Dispose()
        {
            Dispose(true);
            // Stops the finalizer from calling Dispose(false) after the pointer has already been
            // released.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }
}
