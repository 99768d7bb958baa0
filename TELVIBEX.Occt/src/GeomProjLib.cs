/*
 * Holds a native GeomProjLib pointer inside a disposable .NET wrapper, with construction and raw
 * pointer access kept internal to the assembly. NativeProjLibBase pairs the pointer with an
 * ownership flag. Disposing or finalizing hands an owned pointer to Module1.StandardFree and then
 * clears it, so later calls find nothing to release.
 */
#pragma warning disable CS1591

namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.CompilerServices;

    public abstract class NativeProjLibBase : IDisposable
    {
        private protected unsafe global::GeomProjLib* _NativeInstance;

        protected bool _DeleteOnFinalize;

        protected unsafe virtual void DeleteInstance() {
            var native = _NativeInstance;
            if (native != null) {
                Module1.StandardFree(native);
                _NativeInstance = null;
            }
        }

        internal unsafe NativeProjLibBase(global::GeomProjLib* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) {

            // The null and true defaults are replaced at once by the arguments, so the caller's
            // deleteOnFinalize decides ownership.
            this._NativeInstance = null;
            this._DeleteOnFinalize = true;
            this._NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }

        public enum InitMode
        {
            Uninitialized,
        }

        public unsafe NativeProjLibBase(InitMode init) {

            this._NativeInstance = null;
            this._DeleteOnFinalize = true;
        }

        ~NativeProjLibBase() {
            Dispose(false);
        }

        private unsafe void _ReleaseUnmanagedResources() {
            int cVar0;
            if (((NativeProjLibBase)this != (NativeProjLibBase)null)
                && (_NativeInstance != null))
                cVar0 = 0;
            else
                cVar0 = 1;
            // Acts only on a held pointer and clears it even when the pointer is not owned, which
            // makes release idempotent.
            if ((byte)cVar0 == 0) {
                if (_DeleteOnFinalize) {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed() {
            int cVar0;
            if (((NativeProjLibBase)this != (NativeProjLibBase)null)
                && (_NativeInstance != null))
                cVar0 = 0;
            else
                cVar0 = 1;
            return ((byte)cVar0) != (0);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj) {
            if (base.GetType().IsInstanceOfType(obj)) {
                GC.KeepAlive(this);
                return ((byte)(((IntPtr)this._NativeInstance == (IntPtr)((NativeProjLibBase)obj)._NativeInstance) ? 1 : 0)) != (0);
            }
            else
                return false;
        }

        public unsafe override int GetHashCode() {
            // Derived from the pointer, so it agrees with Equals. After release the pointer is
            // null and the hash is 0.
            return (int)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) {
            _ReleaseUnmanagedResources();
        }

        public void Dispose() {
            // Dispose(true) releases now, and SuppressFinalize then keeps the finalizer from
            // running the release again. KeepAlive holds the object reachable until both calls
            // finish.
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }

    public sealed partial class GeomProjLib : NativeProjLibBase
    {
        /// <summary>
        /// This is the borrowing constructor: the wrapper never frees memory taken by reference, so
        /// the caller must keep that storage alive and in place while the wrapper is used.
        /// </summary>
        internal unsafe GeomProjLib(ref global::GeomProjLib nativeInstance) : base((global::GeomProjLib*)Unsafe.AsPointer(ref nativeInstance), false) {
        }

        internal unsafe GeomProjLib(global::GeomProjLib* nativeInstance) : base(nativeInstance, true) {
        }

        internal unsafe global::GeomProjLib* NativeInstance {
            get {
                return (global::GeomProjLib*)_NativeInstance;
            }
        }
    }
}
