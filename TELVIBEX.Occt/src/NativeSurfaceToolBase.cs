/*
 * Couples a native BRepLProp_SurfaceTool pointer with an ownership flag in a disposable wrapper.
 * Releasing, through Dispose or the finalizer, passes through ReleaseNativeInstance. That method
 * deletes via DeleteInstance only when owned and always nulls the pointer, so the native object is
 * freed at most once by this wrapper. Equality and hashing go by pointer identity.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    #pragma warning disable 1591

    /// <summary>
    /// <para>Tool - to do some analysis with a standard surface.</para>
    /// </summary>
    public abstract class NativeSurfaceToolBase : IDisposable
    {
        protected unsafe global::BRepLProp_SurfaceTool* _NativeInstance;

        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Destroys the object with Module1.aiop, then clears the field so a later release sees a
        /// null pointer and stops.
        /// </summary>
        protected virtual unsafe void DeleteInstance()
        {
            global::BRepLProp_SurfaceTool* toDelete = _NativeInstance;
            if (toDelete != (void*)0)
            {
                Module1.aiop(toDelete);
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// deleteOnFinalize true gives the wrapper ownership. False means the native object
        /// outlives the wrapper and is freed elsewhere.
        /// </summary>
        public unsafe NativeSurfaceToolBase(global::BRepLProp_SurfaceTool* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            this._NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Leaves the pointer null with ownership set, so the wrapper reads as disposed until a
        /// subclass supplies the pointer.
        /// </summary>
        public NativeSurfaceToolBase(InitMode init)
        {
            this._DeleteOnFinalize = true;
        }

        ~NativeSurfaceToolBase()
        {
            Dispose(false);
        }

        /// <summary>
        /// Guarded by IsDisposed, so double disposal and dispose followed by finalization do no
        /// harm.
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
            // True when the pointer is null, whether from release or from never being assigned.
            return this != null && this._NativeInstance != (void*)0 ? false : true;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            // obj must be this runtime type or derived from it, and then only the pointers are
            // compared.
            if (this.GetType().IsInstanceOfType(obj))
            {
                System.GC.KeepAlive(this);
                return this._NativeInstance == ((NativeSurfaceToolBase)obj)._NativeInstance;
            }
            else
            {
                return false;
            }
        }

        public override unsafe int GetHashCode()
        {
            // Only the low 32 bits of a 64-bit address are kept, which matches Equals while
            // allowing collisions.
            return (int)this._NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // disposing is unused, so finalization and explicit disposal behave the same.
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(true);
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
