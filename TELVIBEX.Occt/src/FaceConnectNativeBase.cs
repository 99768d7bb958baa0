/*
 * Wraps a pointer to a native ShapeFix_FaceConnect in a disposable managed base class. The pointer
 * comes either from a caller, with a flag saying whether this wrapper deletes it, or stays null
 * under the InitMode constructor. Dispose and the finalizer both go through Release, which deletes
 * only when the flag is set and then clears the pointer. Equality and hashing use the pointer
 * address.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract unsafe class FaceConnectNativeBase : IDisposable
    {
        protected global::ShapeFix_FaceConnect* _NativeInstance;
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Makes two native calls on the pointer in this order, then nulls it so a repeated call
        /// does nothing.
        /// </summary>
        protected virtual void DeleteInstance()
        {
            var instance = _NativeInstance;
            if (instance != null)
            {
                Module1.aass(instance);
                Module1.aiop(instance);
                _NativeInstance = null;
            }
        }

        public FaceConnectNativeBase(global::ShapeFix_FaceConnect* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Starts with no native object but with ownership on, so a pointer assigned later by a
        /// derived class is deleted on release.
        /// </summary>
        public FaceConnectNativeBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~FaceConnectNativeBase()
        {
            Dispose(false);
        }

        /// <summary>
        /// A second call finds the pointer null and does nothing. A borrowed pointer is cleared
        /// without being deleted.
        /// </summary>
        private void Release()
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
        public bool IsDisposed()
        {
            return _NativeInstance == null;
        }

        public override bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((FaceConnectNativeBase)obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Truncates the address to an int, so equal pointers hash alike while distinct ones
            // may collide.
            return (int)(nint)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            Release();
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
