/*
 * Wraps a native Extrema_GenLocateExtSS object in a disposable handle that frees it on Dispose or
 * finalization, and only when it owns it. Perform sends two surfaces with starting parameters U1,
 * V1 and U2, V2 and two tolerances in one Module1 call. IsDone and SquareDistance then read the
 * single result from the same object. Each call ends with GC.KeepAlive(this) so the wrapper
 * outlives the native call.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract class GenLocateExtSSHandleBase : IDisposable
    {
        protected unsafe global::Extrema_GenLocateExtSS* _NativeInstance;
        protected bool _DeleteOnFinalize = true;

        /// <summary>
        /// Releases with the single Module1.aiop call, then nulls the field to block a second
        /// release.
        /// </summary>
        protected virtual unsafe void DeleteInstance () {
            var current = _NativeInstance;
            if (current != null) {
                Module1.aiop((void*)current);
                _NativeInstance = null;
            }
        }

        public unsafe GenLocateExtSSHandleBase (global::Extrema_GenLocateExtSS* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }


        /// <summary>
        /// Runs only when Dispose was skipped, because Dispose suppresses finalization.
        /// </summary>
        ~GenLocateExtSSHandleBase () {
            InstanceFinalize();
        }

        private unsafe void InstanceFinalize () {
            int isNull;
            // This is always non-null, so the check comes down to the stored pointer.
            if (this != null && _NativeInstance != null) {
                isNull = 0;
            }
            else {
                isNull = 1;
            }
            if ((byte)isNull == 0) {
                // Ownership decides whether the native object is freed; either way the handle
                // forgets it.
                if (_DeleteOnFinalize) {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed () {
            int isNull;
            if (this != null && _NativeInstance != null) {
                isNull = 0;
            }
            else {
                isNull = 1;
            }
            return (byte)isNull != 0;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals (object? obj) {
            // Rejects null and types outside this runtime type. Two handles match when they point
            // at the same native object.
            if (GetType().IsInstanceOfType(obj)) {
                GC.KeepAlive(this);
                return (byte)((nint)_NativeInstance == (nint)((GenLocateExtSSHandleBase)obj!)._NativeInstance ? 1 : 0) != 0;
            }
            else {
                return false;
            }
        }

        public override unsafe int GetHashCode () {
            // The hash is the address truncated to 32 bits, which keeps it in step with Equals.
            return (int)_NativeInstance;
        }

        /// <summary>
        /// Disposal and finalization take the identical path.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) {
            if (disposing) {
                InstanceFinalize();
            }
            else {
                InstanceFinalize();
            }
        }


        public void Dispose () {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }


        /// <summary>
        /// Creates a handle with a null pointer that counts as disposed until a subclass assigns
        /// one.
        /// </summary>
        public unsafe GenLocateExtSSHandleBase(InitMode init) {
            _DeleteOnFinalize = true;
        }

        public enum InitMode
        {
            Uninitialized
        }
    }

    public sealed unsafe class Extrema_GenLocateExtSS : GenLocateExtSSHandleBase
    {

        /// <summary>
        /// Borrows the object: this overload passes false, so it is never freed here.
        /// </summary>
        public Extrema_GenLocateExtSS(global::Extrema_GenLocateExtSS* nativeInstance) : base(nativeInstance, false) {}
        public Extrema_GenLocateExtSS(global::Extrema_GenLocateExtSS* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize) {}

        public unsafe global::Extrema_GenLocateExtSS* NativeInstance {
            get {
                return _NativeInstance;
            }
        }

        public unsafe void Perform (Adaptor3d_Surface S1, Adaptor3d_Surface S2, double U1, double V1, double U2, double V2, double Tol1, double Tol2) {
            Module1.amip(_NativeInstance, S1.NativeInstance, S2.NativeInstance, U1, V1, U2, V2, Tol1, Tol2);
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDone () {
            var ret = Module1.amio(_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        public unsafe double SquareDistance () {
            var ret = Module1.amin(_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

    }
} // namespace TELVIBEX.Occt
