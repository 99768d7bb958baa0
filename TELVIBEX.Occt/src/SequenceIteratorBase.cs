/*
 * Base for sequence iterator wrappers that hold a native iterator pointer and free it themselves
 * through DeleteInstance. Dispose and the finalizer both reach CleanupRoutine. It calls
 * DeleteInstance only when the ownership flag is set and then nulls the pointer, so repeated calls
 * do nothing and IsDisposed turns true. Equality and hashing use the pointer value, not the
 * iterator's position.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public unsafe abstract class SequenceIteratorBase : IDisposable
    {
        protected NativeDoubleArray.Iterator* _NativeInstance;

        protected bool _DeleteOnFinalize;

        protected virtual void DeleteInstance()
        {
            var __instance = _NativeInstance;
            if (__instance != null)
            {
                // Frees the native iterator through NativeModule.Delete with a size of 8 bytes.
                // The pointer is then nulled so that the delete cannot run twice.
                NativeModule.Delete(__instance, 8u);
                _NativeInstance = null;
            }
        }

        public SequenceIteratorBase(NativeDoubleArray.Iterator* instance, [MarshalAs(UnmanagedType.U1)] Boolean deleteOnFinalize)
        {
            _NativeInstance = null;
            // Defaults are set first and then replaced by the arguments.
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Starts with no iterator and ownership on, so IsDisposed reports true until a pointer is
        /// stored.
        /// </summary>
        public SequenceIteratorBase(SequenceIteratorBase.InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~SequenceIteratorBase()
        {
            Dispose(false);
        }

        private void CleanupRoutine()
        {
            if (_NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public Boolean IsDisposed()
        {
            return _NativeInstance == null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override Boolean Equals(Object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                // Equal only when obj is an instance of this runtime type and wraps the same
                // native iterator.
                return _NativeInstance == ((SequenceIteratorBase) obj)._NativeInstance;
            }
            return false;
        }

        public override Int32 GetHashCode()
        {
            // The hash is the iterator pointer truncated to Int32.
            return (Int32)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] Boolean disposing)
        {
            CleanupRoutine();
        }

        public void Dispose()
        {
            Dispose(true);
            // SuppressFinalize keeps the finalizer from deleting again after Dispose.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }
}
