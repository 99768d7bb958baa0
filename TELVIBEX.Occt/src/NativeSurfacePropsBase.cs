/*
 * Manages the lifetime of a native BRepLProp_SLProps object behind a disposable wrapper. The flag
 * set at construction decides ownership. On release an owned object goes through two native
 * teardown calls in DeleteInstance before the pointer is cleared. Dispose and the finalizer share
 * ReleaseNativeInstance, so only the first release acts. Equality and hashing use the pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    #pragma warning disable 1591

    /// <summary>
    /// <para>Local properties of a surface.</para>
    /// </summary>
    public abstract class NativeSurfacePropsBase : IDisposable
    {
        protected unsafe global::BRepLProp_SLProps* _NativeInstance;

        protected bool _DeleteOnFinalize;

        /// <summary>
        /// First passes the pointer, reinterpreted as BRepAdaptor_Surface*, to Module1.rfq, then
        /// passes it to Module1.aiop, and only then nulls the field.
        /// </summary>
        protected virtual unsafe void DeleteInstance()
        {
            global::BRepLProp_SLProps* toDelete = _NativeInstance;
            if (toDelete != (void*)0)
            {
                Module1.rfq((global::BRepAdaptor_Surface*)toDelete);
                Module1.aiop(toDelete);
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// Pass false for storage the caller keeps, since release never deletes an unowned pointer.
        /// Pass true to hand ownership over.
        /// </summary>
        public unsafe NativeSurfacePropsBase(global::BRepLProp_SLProps* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            this._NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Gives an owned wrapper with no pointer, which IsDisposed reports as disposed until a
        /// subclass assigns one.
        /// </summary>
        public NativeSurfacePropsBase(InitMode init)
        {
            this._DeleteOnFinalize = true;
        }

        ~NativeSurfacePropsBase()
        {
            Dispose(false);
        }

        /// <summary>
        /// Once the pointer is null nothing happens, so repeated Dispose or a late finalizer is
        /// harmless. An unowned pointer is just forgotten.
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
            // True exactly when the pointer is null.
            return this != null && this._NativeInstance != (void*)0 ? false : true;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            // Accepts this runtime type or subclasses, and compares only the native addresses.
            if (this.GetType().IsInstanceOfType(obj))
            {
                System.GC.KeepAlive(this);
                return this._NativeInstance == ((NativeSurfacePropsBase)obj)._NativeInstance;
            }
            else
            {
                return false;
            }
        }

        public override unsafe int GetHashCode()
        {
            // Truncated to int on 64-bit, so hashes stay consistent with Equals but can collide.
            return (int)this._NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // The same release runs whether called from Dispose or from the finalizer.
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
