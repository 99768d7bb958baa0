/*
 * Binds a native ShapeBuild_Vertex object to a disposable managed wrapper. A flag passed at
 * construction records ownership. ReleaseNativeInstance, reached from both Dispose and the
 * finalizer, deletes the object only when it is owned and always clears the pointer, so later
 * calls do nothing. Comparison and hashing use the address.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    #pragma warning disable 1591

    public abstract class NativeShapeBuildVertexBase : IDisposable
    {
        protected unsafe global::ShapeBuild_Vertex* _NativeInstance;

        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Calls Module1.aiop on a non-null pointer and nulls the field so no later path can free
        /// it again.
        /// </summary>
        protected virtual unsafe void DeleteInstance()
        {
            global::ShapeBuild_Vertex* toDelete = _NativeInstance;
            if (toDelete != (void*)0)
            {
                Module1.aiop(toDelete);
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// Ownership follows deleteOnFinalize: true means release destroys the native vertex
        /// builder, false means the caller still owns it.
        /// </summary>
        public unsafe NativeShapeBuildVertexBase(global::ShapeBuild_Vertex* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            this._NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }

        ~NativeShapeBuildVertexBase()
        {
            Dispose(false);
        }

        /// <summary>
        /// Guarded by IsDisposed so only the first release does work. The pointer is cleared
        /// whether or not it was deleted.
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
            // True when the pointer is null, so an InitMode wrapper counts as disposed until
            // assigned.
            return this != null && this._NativeInstance != (void*)0 ? false : true;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            // Compares pointers only when obj is of this runtime type or derived from it, and
            // otherwise returns false.
            if (this.GetType().IsInstanceOfType(obj))
            {
                System.GC.KeepAlive(this);
                return this._NativeInstance == ((NativeShapeBuildVertexBase)obj)._NativeInstance;
            }
            else
            {
                return false;
            }
        }

        public override unsafe int GetHashCode()
        {
            // Truncating the address to int keeps hashes consistent with pointer equality, though
            // they may collide.
            return (int)this._NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // The disposing argument is unused, giving one path for both callers.
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Marks ownership while leaving the pointer null for a subclass to set.
        /// </summary>
        public NativeShapeBuildVertexBase(InitMode init)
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
