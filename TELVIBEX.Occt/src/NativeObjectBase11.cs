/*
 * Base for the GeomAdaptor wrapper. It holds the native pointer and an ownership flag, and
 * releases the pointer at most once, from Dispose or from the finalizer. Release calls
 * DeleteInstance only for owned pointers; DeleteInstance hands the pointer to Module1.aiop. The
 * field is then nulled, so IsDisposed turns true and repeated calls stop early. Equals and
 * GetHashCode go by the pointer.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using opencascade;

namespace TELVIBEX.Occt
{
    public abstract unsafe class NativeObjectBase11 : IDisposable
    {
        public enum InitMode
        {
            Uninitialized = 0
        }

        protected global::GeomAdaptor* _NativeInstance;
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Skips null pointers and clears the field after Module1.aiop, so a second call does
        /// nothing.
        /// </summary>
        protected virtual void DeleteInstance()
        {
            var instance = _NativeInstance;
            if (instance != null)
            {
                Module1.aiop((void*) instance);
                _NativeInstance = null;
            }
        }

        public NativeObjectBase11(global::GeomAdaptor* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;

            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        ~NativeObjectBase11()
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
            if (null == this || null == _NativeInstance)
            {
                return true;
            }
            return false;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Equals(Object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeObjectBase11) obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return (int) _NativeInstance;
        }

        /// <summary>
        /// Ignores disposing; both paths only release the native object.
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

        /// <summary>
        /// Starts with no pointer, so the handle reads as disposed until one is stored.
        /// </summary>
        public NativeObjectBase11(InitMode init) 
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
    }
}
