/*
 * Wraps a native GeomConvert_SurfToAnaSurf object so .NET code can set its conversion type and
 * target surface type and read its gap. It does this by reading and writing fixed byte offsets in
 * the native memory rather than by calling native functions. NativeObjectBase20 holds the pointer
 * and an ownership flag, and releases the native object at most once, from Dispose or the
 * finalizer, only if it owns it. Every accessor ends with GC.KeepAlive so the finalizer cannot
 * release the object while the access is still running.
 */
#pragma warning disable CS1591

namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.CompilerServices;

    public abstract class NativeObjectBase20 : IDisposable
    {
        protected unsafe global::GeomConvert_SurfToAnaSurf* _NativeInstance;

        /// <summary>
        /// When false, the wrapper only borrows the native object, and release just clears the
        /// pointer.
        /// </summary>
        protected bool _DeleteOnFinalize;

        protected unsafe virtual void DeleteInstance() {
            var native = _NativeInstance;
            if (native != null) {
                var native_0 = native;
                // The pointer is passed to DestroySurfaceHandle before StandardFree so that call
                // still sees live memory. Clearing the field afterwards stops a second release.
                Module1.DestroySurfaceHandle((opencascade.SurfaceHandle*)native_0);
                Module1.StandardFree(native_0);
                _NativeInstance = null;
            }
        }

        public unsafe NativeObjectBase20(global::GeomConvert_SurfToAnaSurf* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) {

            this._NativeInstance = null;
            this._DeleteOnFinalize = true;
            this._NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }

        public enum InitMode
        {
            Uninitialized,
        }

        public unsafe NativeObjectBase20(InitMode init) {

            this._NativeInstance = null;
            this._DeleteOnFinalize = true;
        }

        ~NativeObjectBase20() {
            Dispose(false);
        }

        /// <summary>
        /// Runs only while a pointer is held, and clears the pointer whether or not it was deleted,
        /// so repeated Dispose calls and a later finalizer do nothing.
        /// </summary>
        private unsafe void _ReleaseUnmanagedResources() {
            int cVar0;
            if (((NativeObjectBase20)this != (NativeObjectBase20)null)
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

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed() {
            int cVar0;
            if (((NativeObjectBase20)this != (NativeObjectBase20)null)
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
                // Two wrappers are equal when they hold the same native pointer, and GetHashCode
                // uses that same pointer, so equal wrappers hash alike.
                return ((byte)(((IntPtr)this._NativeInstance == (IntPtr)((NativeObjectBase20)obj)._NativeInstance) ? 1 : 0)) != (0);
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

    public sealed class GeomConvert_SurfToAnaSurf : NativeObjectBase20
    {
        /// <summary>
        /// Built from a reference, the wrapper does not own the memory and never deletes it. The
        /// pointer constructor below takes ownership instead.
        /// </summary>
        public unsafe GeomConvert_SurfToAnaSurf(ref global::GeomConvert_SurfToAnaSurf nativeInstance) : base((global::GeomConvert_SurfToAnaSurf*)Unsafe.AsPointer(ref nativeInstance), false) {
        }

        public unsafe GeomConvert_SurfToAnaSurf(global::GeomConvert_SurfToAnaSurf* nativeInstance) : base(nativeInstance, true) {
        }

        public unsafe global::GeomConvert_SurfToAnaSurf* NativeInstance {
            get {
                return (global::GeomConvert_SurfToAnaSurf*)_NativeInstance;
            }
        }

        /// <summary>
        /// Writes 1 as a 32-bit int at byte offset 16 of the native object. The overload stores the
        /// enum's integer value there unchecked, and both need a live, undisposed instance.
        /// </summary>
        public unsafe void SetConvType() {
            *(int*)((IntPtr)this._NativeInstance + 16) = (int)(1);
            GC.KeepAlive(this);
        }

        public unsafe void SetConvType(GeomConvert_ConvType theConvType) {
            *(int*)((IntPtr)this._NativeInstance + 16) = (int)theConvType;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Writes 0 at byte offset 20; the overload writes the given surface type's integer value.
        /// Gap reads the double at offset 8.
        /// </summary>
        public unsafe void SetTarget() {
            *(int*)((IntPtr)this._NativeInstance + 20) = (int)(0);
            GC.KeepAlive(this);
        }

        public unsafe void SetTarget(GeomAbs_SurfaceType theSurfType) {
            *(int*)((IntPtr)this._NativeInstance + 20) = (int)theSurfType;
            GC.KeepAlive(this);
        }

        public unsafe double Gap() {
            double ret_val = *(double*)((IntPtr)this._NativeInstance + 8);
            GC.KeepAlive(this);
            return ret_val;
        }
    }
}
