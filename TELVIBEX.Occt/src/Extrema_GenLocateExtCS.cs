/*
 * Wraps a native Extrema_GenLocateExtCS object in a disposable handle. The base class releases the
 * object only if it was built as the owner. Perform passes a curve and a surface together with
 * starting values T, U and V and two tolerances, all to one Module1 call. IsDone and
 * SquareDistance then read a single result from the same object, since SquareDistance takes no
 * index.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract class GenLocateExtCSHandleBase : IDisposable
    {
        protected unsafe global::Extrema_GenLocateExtCS* _NativeInstance;
        protected bool _DeleteOnFinalize = true;

        /// <summary>
        /// Unlike the GenExt wrappers, release is the single Module1.aiop call. The field is then
        /// cleared so the release cannot happen twice.
        /// </summary>
        protected virtual unsafe void DeleteInstance () {
            var current = _NativeInstance;
            if (current != null) {
                Module1.aiop((void*)current);
                _NativeInstance = null;
            }
        }

        public unsafe GenLocateExtCSHandleBase (global::Extrema_GenLocateExtCS* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }


        /// <summary>
        /// Reached only when the handle was not disposed, because Dispose suppresses finalization.
        /// </summary>
        ~GenLocateExtCSHandleBase () {
            InstanceFinalize();
        }

        private unsafe void InstanceFinalize () {
            int isNull;
            // Since this is never null here, the branch depends only on the stored pointer.
            if (this != null && _NativeInstance != null) {
                isNull = 0;
            }
            else {
                isNull = 1;
            }
            if ((byte)isNull == 0) {
                // A non-owning handle skips DeleteInstance but still nulls its pointer.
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
            // Any object that is not an instance of this runtime type, including null, is unequal.
            // Otherwise equality is identity of the native address.
            if (GetType().IsInstanceOfType(obj)) {
                GC.KeepAlive(this);
                return (byte)((nint)_NativeInstance == (nint)((GenLocateExtCSHandleBase)obj!)._NativeInstance ? 1 : 0) != 0;
            }
            else {
                return false;
            }
        }

        public override unsafe int GetHashCode () {
            // Only the low 32 bits of a 64-bit address survive the cast; equal handles still hash
            // alike.
            return (int)_NativeInstance;
        }

        /// <summary>
        /// Both paths call InstanceFinalize, so the disposing flag changes nothing.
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
        /// Leaves the pointer null, so the handle reports itself disposed.
        /// </summary>
        public unsafe GenLocateExtCSHandleBase(InitMode init) {
            _DeleteOnFinalize = true;
        }

        public enum InitMode
        {
            Uninitialized
        }
    }

    public sealed unsafe class Extrema_GenLocateExtCS : GenLocateExtCSHandleBase
    {

        /// <summary>
        /// Non-owning: disposing this wrapper never frees the native object.
        /// </summary>
        public Extrema_GenLocateExtCS(global::Extrema_GenLocateExtCS* nativeInstance) : base(nativeInstance, false) {}
        public Extrema_GenLocateExtCS(global::Extrema_GenLocateExtCS* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize) {}

        public unsafe global::Extrema_GenLocateExtCS* NativeInstance {
            get {
                return _NativeInstance;
            }
        }

        public unsafe void Perform (Adaptor3d_Curve C, Adaptor3d_Surface S, double T, double U, double V, double Tol1, double Tol2) {
            Module1.amjb(_NativeInstance, C.NativeInstance, S.NativeInstance, T, U, V, Tol1, Tol2);
            // Keeps the wrapper alive across the native call so its finalizer cannot free the
            // pointer during it.
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDone () {
            var ret = Module1.amja(_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        public unsafe double SquareDistance () {
            var ret = Module1.amiz(_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

    }
} // namespace TELVIBEX.Occt
