/*
 * Wraps a native Extrema_GenExtSS object in a disposable managed handle. The base class owns the
 * pointer's lifetime: it releases on Dispose or on finalization, and only when the ownership flag
 * is set. The sealed class forwards its calls to Module1 with the stored pointer. Initialize sends
 * a second surface S2 with NbU by NbV counts, optional U2 and V2 bounds and Tol2. Perform sends a
 * first surface S1 with optional U1 and V1 bounds and Tol1. IsDone, NbExt and SquareDistance then
 * query that same object.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract class GenExtSSHandleBase : IDisposable
    {
        protected unsafe global::Extrema_GenExtSS* _NativeInstance;
        /// <summary>
        /// True by default; the pointer-taking constructors replace it with their argument.
        /// </summary>
        protected bool _DeleteOnFinalize = true;

        /// <summary>
        /// Calls Module1.akvn and then Module1.aiop on the pointer, then clears the field so later
        /// calls do nothing.
        /// </summary>
        protected virtual unsafe void DeleteInstance () {
            var current = _NativeInstance;
            global::Extrema_GenExtSS* native;
            if (current != null) {
                native = (global::Extrema_GenExtSS*)(current);
                Module1.akvn(native);
                Module1.aiop((void*)native);
                _NativeInstance = null;
            }
        }

        public unsafe GenExtSSHandleBase (global::Extrema_GenExtSS* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }


        ~GenExtSSHandleBase () {
            InstanceFinalize();
        }

        private unsafe void InstanceFinalize () {
            int isNull;
            // The this test is always true, so only a null pointer skips the release.
            if (this != null && _NativeInstance != null) {
                isNull = 0;
            }
            else {
                isNull = 1;
            }
            if ((byte)isNull == 0) {
                // With ownership off, the pointer is dropped without any native call.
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
            // Null or any object outside this runtime type's hierarchy compares unequal; otherwise
            // only the native addresses are compared.
            if (GetType().IsInstanceOfType(obj)) {
                GC.KeepAlive(this);
                return (byte)((nint)_NativeInstance == (nint)((GenExtSSHandleBase)obj!)._NativeInstance ? 1 : 0) != 0;
            }
            else {
                return false;
            }
        }

        public override unsafe int GetHashCode () {
            // Truncates the address to int, which on 64-bit keeps its low 32 bits; this stays
            // consistent with Equals.
            return (int)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) {
            if (disposing) {
                InstanceFinalize();
            }
            else {
                InstanceFinalize();
            }
        }


        /// <summary>
        /// After Dispose the pointer is null, so IsDisposed returns true and a second Dispose does
        /// nothing.
        /// </summary>
        public void Dispose () {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }


        /// <summary>
        /// Builds an empty handle whose pointer stays null until a subclass fills it in.
        /// </summary>
        public unsafe GenExtSSHandleBase(InitMode init) {
            _DeleteOnFinalize = true;
        }

        public enum InitMode
        {
            Uninitialized
        }
    }

    public sealed unsafe class Extrema_GenExtSS : GenExtSSHandleBase
    {

        /// <summary>
        /// This overload never takes ownership, so the object outlives the wrapper.
        /// </summary>
        public Extrema_GenExtSS(global::Extrema_GenExtSS* nativeInstance) : base(nativeInstance, false) {}
        public Extrema_GenExtSS(global::Extrema_GenExtSS* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize) {}

        public unsafe global::Extrema_GenExtSS* NativeInstance {
            get {
                return _NativeInstance;
            }
        }

        public unsafe void Initialize (Adaptor3d_Surface S2, int NbU, int NbV, double U2min, double U2sup, double V2min, double V2sup, double Tol2) {
            Module1.amjj(_NativeInstance, S2.NativeInstance, NbU, NbV, U2min, U2sup, V2min, V2sup, Tol2);
            // GC.KeepAlive holds the wrapper until the native call finishes, which stops a
            // concurrent finalizer from releasing the pointer.
            GC.KeepAlive(this);
        }

        public unsafe void Initialize (Adaptor3d_Surface S2, int NbU, int NbV, double Tol2) {
            Module1.amjj(_NativeInstance, S2.NativeInstance, NbU, NbV, Tol2);
            GC.KeepAlive(this);
        }

        public unsafe void Perform (Adaptor3d_Surface S1, double U1min, double U1sup, double V1min, double V1sup, double Tol1) {
            Module1.amji(_NativeInstance, S1.NativeInstance, U1min, U1sup, V1min, V1sup, Tol1);
            GC.KeepAlive(this);
        }

        public unsafe void Perform (Adaptor3d_Surface S1, double Tol1) {
            Module1.amji(_NativeInstance, S1.NativeInstance, Tol1);
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDone () {
            var ret = Module1.amjh(_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        public unsafe int NbExt () {
            var ret = Module1.amjg(_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        public unsafe double SquareDistance (int N) {
            var ret = Module1.amjf(_NativeInstance, N);
            GC.KeepAlive(this);
            return ret;
        }

    }
} // namespace TELVIBEX.Occt
