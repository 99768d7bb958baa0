/*
 * Wraps a native Extrema_GenLocateExtPS object in a disposable handle that frees it only when it
 * is the owner. The sealed class exposes only read calls, IsDone and SquareDistance, on the
 * wrapped object, each forwarded to Module1 with the stored pointer. Lifetime is shared through
 * one pointer field: Dispose or the finalizer clears it, and after that IsDisposed reports true.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract class GenLocateExtPSHandleBase : IDisposable
    {
        protected unsafe global::Extrema_GenLocateExtPS* _NativeInstance;
        protected bool _DeleteOnFinalize = true;

        /// <summary>
        /// Frees through Module1.aiop alone and nulls the field, so repeated calls are harmless.
        /// </summary>
        protected virtual unsafe void DeleteInstance () {
            var current = _NativeInstance;
            if (current != null) {
                Module1.aiop((void*)current);
                _NativeInstance = null;
            }
        }

        public unsafe GenLocateExtPSHandleBase (global::Extrema_GenLocateExtPS* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }


        ~GenLocateExtPSHandleBase () {
            InstanceFinalize();
        }

        private unsafe void InstanceFinalize () {
            int isNull;
            // The this check always passes, so a null pointer is the only case that skips the
            // work.
            if (this != null && _NativeInstance != null) {
                isNull = 0;
            }
            else {
                isNull = 1;
            }
            if ((byte)isNull == 0) {
                // When the handle does not own the object, the pointer is simply dropped.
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
            // Null and objects outside this runtime type's hierarchy give false; otherwise the
            // stored addresses are compared.
            if (GetType().IsInstanceOfType(obj)) {
                GC.KeepAlive(this);
                return (byte)((nint)_NativeInstance == (nint)((GenLocateExtPSHandleBase)obj!)._NativeInstance ? 1 : 0) != 0;
            }
            else {
                return false;
            }
        }

        public override unsafe int GetHashCode () {
            // The cast drops the high half of a 64-bit address; handles equal under Equals still
            // share a hash.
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
        /// Suppressing finalization after disposal stops the finalizer from running
        /// InstanceFinalize a second time.
        /// </summary>
        public void Dispose () {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }


        /// <summary>
        /// Constructs a handle with no native object, so IsDisposed is true from the start.
        /// </summary>
        public unsafe GenLocateExtPSHandleBase(InitMode init) {
            _DeleteOnFinalize = true;
        }

        public enum InitMode
        {
            Uninitialized
        }
    }

    public sealed unsafe class Extrema_GenLocateExtPS : GenLocateExtPSHandleBase
    {

        /// <summary>
        /// Passes false, so the wrapper borrows the object and never frees it.
        /// </summary>
        public Extrema_GenLocateExtPS(global::Extrema_GenLocateExtPS* nativeInstance) : base(nativeInstance, false) {}
        public Extrema_GenLocateExtPS(global::Extrema_GenLocateExtPS* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize) {}

        public unsafe global::Extrema_GenLocateExtPS* NativeInstance {
            get {
                return _NativeInstance;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDone () {
            var ret = Module1.amiu(_NativeInstance);
            // Holds the wrapper reachable until the native read returns.
            GC.KeepAlive(this);
            return ret;
        }

        public unsafe double SquareDistance () {
            var ret = Module1.amit(_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

    }
} // namespace TELVIBEX.Occt
