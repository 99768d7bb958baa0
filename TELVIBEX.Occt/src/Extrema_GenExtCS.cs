/*
 * Wraps a native Extrema_GenExtCS object in a disposable managed handle. The abstract base holds
 * the raw pointer and an ownership flag, and handles release, equality and finalization. The
 * sealed class passes each call on to a Module1 entry point, together with that pointer.
 * Initialize sends a surface with NbU and NbV counts, optional U and V bounds and Tol2. Perform
 * sends a curve with NbT, optional bounds and Tol1. IsDone, NbExt and SquareDistance read their
 * answers from that same native object.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract class GenExtCSHandleBase : IDisposable
    {
        protected unsafe global::Extrema_GenExtCS* _NativeInstance;
        /// <summary>
        /// Starts as owning; the two pointer-taking constructors overwrite it, and only the
        /// InitMode constructor leaves it true.
        /// </summary>
        protected bool _DeleteOnFinalize = true;

        /// <summary>
        /// Releases in two steps, Module1.akvm and then Module1.aiop. It then nulls the field, so a
        /// repeated call finds nothing to release.
        /// </summary>
        protected virtual unsafe void DeleteInstance () {
            var current = _NativeInstance;
            global::Extrema_GenExtCS* native;
            if (current != null) {
                native = (global::Extrema_GenExtCS*)(current);
                Module1.akvm(native);
                Module1.aiop((void*)native);
                _NativeInstance = null;
            }
        }

        public unsafe GenExtCSHandleBase (global::Extrema_GenExtCS* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }


        /// <summary>
        /// Runs only when Dispose was never called, because Dispose suppresses finalization.
        /// </summary>
        ~GenExtCSHandleBase () {
            InstanceFinalize();
        }

        private unsafe void InstanceFinalize () {
            int isNull;
            // The this test always holds, so the outcome depends only on whether a pointer is
            // still held.
            if (this != null && _NativeInstance != null) {
                isNull = 0;
            }
            else {
                isNull = 1;
            }
            if ((byte)isNull == 0) {
                // A non-owning handle only forgets the pointer and leaves the native object to
                // whoever owns it.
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
            // Only objects of this runtime type or a subtype can match, so null or any other type
            // gives false; equal means both hold the same native address.
            if (GetType().IsInstanceOfType(obj)) {
                GC.KeepAlive(this);
                return (byte)((nint)_NativeInstance == (nint)((GenExtCSHandleBase)obj!)._NativeInstance ? 1 : 0) != 0;
            }
            else {
                return false;
            }
        }

        public override unsafe int GetHashCode () {
            // In a 64-bit process the cast keeps only the low 32 bits of the address. Equal
            // handles still get equal hashes.
            return (int)_NativeInstance;
        }

        /// <summary>
        /// Both branches are identical, so explicit disposal and finalization release in the same
        /// way.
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
        /// Leaves the pointer null, so IsDisposed reports true until a subclass assigns
        /// _NativeInstance.
        /// </summary>
        public unsafe GenExtCSHandleBase(InitMode init) {
            _DeleteOnFinalize = true;
        }

        public enum InitMode
        {
            Uninitialized
        }
    }

    public sealed unsafe class Extrema_GenExtCS : GenExtCSHandleBase
    {

        /// <summary>
        /// Passes false, so this wrapper never releases the object it was handed.
        /// </summary>
        public Extrema_GenExtCS(global::Extrema_GenExtCS* nativeInstance) : base(nativeInstance, false) {}
        public Extrema_GenExtCS(global::Extrema_GenExtCS* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize) {}

        public unsafe global::Extrema_GenExtCS* NativeInstance {
            get {
                return _NativeInstance;
            }
        }

        public unsafe void Initialize (Adaptor3d_Surface S, int NbU, int NbV, double Umin, double Usup, double Vmin, double Vsup, double Tol2) {
            Module1.amjr(_NativeInstance, S.NativeInstance, NbU, NbV, Umin, Usup, Vmin, Vsup, Tol2);
            // Keeps the wrapper reachable until the native call returns, so the finalizer cannot
            // free the pointer in the middle of the call.
            GC.KeepAlive(this);
        }

        public unsafe void Initialize (Adaptor3d_Surface S, int NbU, int NbV, double Tol2) {
            Module1.amjr(_NativeInstance, S.NativeInstance, NbU, NbV, Tol2);
            GC.KeepAlive(this);
        }

        public unsafe void Perform (Adaptor3d_Curve C, int NbT, double tmin, double tsup, double Tol1) {
            Module1.amjq(_NativeInstance, C.NativeInstance, NbT, tmin, tsup, Tol1);
            GC.KeepAlive(this);
        }

        public unsafe void Perform (Adaptor3d_Curve C, int NbT, double Tol1) {
            Module1.amjq(_NativeInstance, C.NativeInstance, NbT, Tol1);
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDone () {
            var ret = Module1.amjp(_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        public unsafe int NbExt () {
            var ret = Module1.amjo(_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        public unsafe double SquareDistance (int N) {
            var ret = Module1.amjn(_NativeInstance, N);
            GC.KeepAlive(this);
            return ret;
        }

    }
} // namespace TELVIBEX.Occt
