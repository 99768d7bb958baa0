/*
 * Wraps a native ShapeBuild pointer and decides, through a flag set at construction, whether
 * releasing the wrapper destroys it. Every release path, whether explicit Dispose or finalization,
 * runs ReleaseNativeInstance. That method calls DeleteInstance only when the flag is set and
 * always clears the pointer. Wrappers are equal when they hold the same address.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    #pragma warning disable 1591

    public abstract class NativeShapeBuildBase : IDisposable
    {
        protected unsafe global::ShapeBuild* _NativeInstance;

        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Destroys the object with Module1.aiop and nulls the field so the same pointer is never
        /// passed twice.
        /// </summary>
        protected virtual unsafe void DeleteInstance()
        {
            global::ShapeBuild* toDelete = _NativeInstance;
            if (toDelete != (void*)0)
            {
                Module1.aiop(toDelete);
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// With deleteOnFinalize false the wrapper only borrows the pointer, and the caller keeps
        /// responsibility for freeing it.
        /// </summary>
        public unsafe NativeShapeBuildBase(global::ShapeBuild* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            this._NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }

        ~NativeShapeBuildBase()
        {
            Dispose(false);
        }

        /// <summary>
        /// Skips everything once the pointer is null, so Dispose after finalization or a double
        /// Dispose is harmless.
        /// </summary>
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
            // Reports true for a null pointer, including the InitMode case before any instance is
            // assigned.
            return this != null && this._NativeInstance != (void*)0 ? false : true;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            // Uses the runtime type of this object, so a subclass instance wrapping the same
            // pointer counts as equal.
            if (this.GetType().IsInstanceOfType(obj))
            {
                System.GC.KeepAlive(this);
                return this._NativeInstance == ((NativeShapeBuildBase)obj)._NativeInstance;
            }
            else
            {
                return false;
            }
        }

        public override unsafe int GetHashCode()
        {
            // Only the low 32 bits of the address survive on 64-bit, which is enough for
            // consistency with Equals.
            return (int)this._NativeInstance;
        }

        /// <summary>
        /// Ignores disposing, so the explicit and finalizer paths behave the same.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Starts owned with no pointer, so a subclass must assign _NativeInstance before the
        /// wrapper is usable.
        /// </summary>
        public NativeShapeBuildBase(InitMode init)
        {
            this._DeleteOnFinalize = true;
        }

        public enum InitMode
        {
            Uninitialized
        }
    }
    #pragma warning restore 1591
}
