/*
 * Ties the lifetime of one native two-dimensional array to a managed wrapper. The constructor
 * records the pointer and whether this wrapper owns it. Dispose and the finalizer both reach
 * ReleaseInstance, which calls DeleteInstance only for owned pointers and then nulls the field, so
 * any later release does nothing. Equality and hashing use the pointer address, so wrappers over
 * the same native object compare equal.
 */
#pragma warning disable CS0109
using System;

namespace TELVIBEX.Occt
{
    public abstract partial class Circ2dMatrixBase : IDisposable
    {
        protected unsafe NativeCirc2dHArray2* _NativeInstance;
        /// <summary>
        /// False for wrappers over memory owned elsewhere; releasing then only forgets the pointer.
        /// </summary>
        protected bool _DeleteOnFinalize;
        public unsafe Circ2dMatrixBase(NativeCirc2dHArray2* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }
        private unsafe void ReleaseInstance()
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
        public unsafe bool IsDisposed()
        {
            return _NativeInstance == null;
        }
        public override unsafe bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((Circ2dMatrixBase)obj)._NativeInstance;
            }
            return false;
        }
        public override unsafe int GetHashCode()
        {
            // The address is cut to an int, and it becomes 0 after release, so the hash of a
            // wrapper changes when it is disposed.
            return (int)_NativeInstance;
        }
        protected virtual void Dispose(bool disposing)
        {
            ReleaseInstance();
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        ~Circ2dMatrixBase()
        {
            Dispose(false);
        }
        /// <summary>
        /// Leaves the pointer null, so IsDisposed reports true until a pointer is stored.
        /// </summary>
        public unsafe Circ2dMatrixBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
        public enum InitMode
        {
            Uninitialized = 0,
        }
    }
}
