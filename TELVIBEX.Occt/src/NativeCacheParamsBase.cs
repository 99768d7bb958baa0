/*
 * Ties the lifetime of a native BSplCLib_CacheParams to a managed wrapper that holds the raw
 * pointer and a flag saying whether it owns it. Dispose and the finalizer both run
 * ReleaseNativeInstance, which frees the object only when it is owned and then nulls the pointer,
 * so a second release does nothing. Equality and hashing go by pointer identity.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    #pragma warning disable 1591

    public abstract class NativeCacheParamsBase : IDisposable
    {
        protected unsafe global::BSplCLib_CacheParams* _NativeInstance;

        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Frees through Module1.delete with the pointer and 56u, then nulls the field so a later
        /// call finds nothing to free.
        /// </summary>
        protected virtual unsafe void DeleteInstance()
        {
            global::BSplCLib_CacheParams* toDelete = _NativeInstance;
            if (toDelete != (void*)0)
            {
                Module1.delete(toDelete, 56u);
                _NativeInstance = null;
            }
        }

        public unsafe NativeCacheParamsBase(global::BSplCLib_CacheParams* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            this._NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Leaves the pointer null but marks it owned, so IsDisposed reports true until a subclass
        /// stores an instance.
        /// </summary>
        public NativeCacheParamsBase(InitMode init)
        {
            this._DeleteOnFinalize = true;
        }

        ~NativeCacheParamsBase()
        {
            Dispose(false);
        }

        private unsafe void ReleaseNativeInstance()
        {
            if (!IsDisposed())
            {
                if (this._DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                this._NativeInstance = null;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            // True exactly when the pointer is null, which covers both a released wrapper and an
            // InitMode wrapper that was never filled.
            return this != null && this._NativeInstance != (void*)0 ? false : true;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            // IsInstanceOfType also accepts subclasses of this object's type, so such an object
            // compares equal when it wraps the same pointer.
            if (this.GetType().IsInstanceOfType(obj))
            {
                System.GC.KeepAlive(this);
                return this._NativeInstance == ((NativeCacheParamsBase)obj)._NativeInstance;
            }
            else
            {
                return false;
            }
        }

        public override unsafe int GetHashCode()
        {
            // On 64-bit the cast keeps only the low 32 bits of the address, so distinct pointers
            // can collide, but two wrappers of one pointer always agree.
            return (int)this._NativeInstance;
        }

        /// <summary>
        /// The disposing flag is ignored, so explicit disposal and finalization take the same
        /// release path.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            // Once released explicitly there is nothing left for the finalizer, so it is
            // suppressed.
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }

        public enum InitMode
        {
            Uninitialized
        }
    }
    #pragma warning restore 1591
}
