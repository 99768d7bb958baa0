/*
 * Wraps a native GeomConvert_Units object in a disposable .NET class that exposes only its
 * pointer. NativeUnitsBase keeps the pointer together with a flag saying whether the wrapper owns
 * it. It releases an owned object through Module1.StandardFree at most once, from Dispose or from
 * the finalizer, while a borrowed one is only forgotten.
 */
#pragma warning disable CS1591

namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.CompilerServices;

    public abstract class NativeUnitsBase : IDisposable
    {
        protected unsafe global::GeomConvert_Units* _NativeInstance;

        protected bool _DeleteOnFinalize;

        protected unsafe virtual void DeleteInstance() {
            var native = _NativeInstance;
            if (native != null) {
                Module1.StandardFree(native);
                _NativeInstance = null;
            }
        }

        public unsafe NativeUnitsBase(global::GeomConvert_Units* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) {

            this._NativeInstance = null;
            this._DeleteOnFinalize = true;
            this._NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }

        public enum InitMode
        {
            Uninitialized,
        }

        /// <summary>
        /// Leaves the pointer null, so IsDisposed reports true until a subclass stores a pointer.
        /// </summary>
        public unsafe NativeUnitsBase(InitMode init) {

            this._NativeInstance = null;
            this._DeleteOnFinalize = true;
        }

        /// <summary>
        /// Reached only when Dispose was not called, since Dispose suppresses finalization; it runs
        /// the same release path.
        /// </summary>
        ~NativeUnitsBase() {
            Dispose(false);
        }

        private unsafe void _ReleaseUnmanagedResources() {
            int cVar0;
            if (((NativeUnitsBase)this != (NativeUnitsBase)null)
                && (_NativeInstance != null))
                cVar0 = 0;
            else
                cVar0 = 1;
            if ((byte)cVar0 == 0) {
                if (_DeleteOnFinalize) {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// True whenever no pointer is held, which covers both a disposed wrapper and one made with
        /// InitMode.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed() {
            int cVar0;
            if (((NativeUnitsBase)this != (NativeUnitsBase)null)
                && (_NativeInstance != null))
                cVar0 = 0;
            else
                cVar0 = 1;
            return ((byte)cVar0) != (0);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj) {
            // Matches obj only if it is an instance of this wrapper's runtime type; a null or
            // unrelated object gives false.
            if (base.GetType().IsInstanceOfType(obj)) {
                GC.KeepAlive(this);
                return ((byte)(((IntPtr)this._NativeInstance == (IntPtr)((NativeUnitsBase)obj)._NativeInstance) ? 1 : 0)) != (0);
            }
            else
                return false;
        }

        public unsafe override int GetHashCode() {
            return (int)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) {
            _ReleaseUnmanagedResources();
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }

    public sealed class GeomConvert_Units : NativeUnitsBase
    {
        /// <summary>
        /// The ref constructor borrows and the pointer constructor owns, so only the latter lets
        /// Dispose free the native memory.
        /// </summary>
        public unsafe GeomConvert_Units(ref global::GeomConvert_Units nativeInstance) : base((global::GeomConvert_Units*)Unsafe.AsPointer(ref nativeInstance), false) {
        }

        public unsafe GeomConvert_Units(global::GeomConvert_Units* nativeInstance) : base(nativeInstance, true) {
        }

        public unsafe global::GeomConvert_Units* NativeInstance {
            get {
                return (global::GeomConvert_Units*)_NativeInstance;
            }
        }
    }
}
