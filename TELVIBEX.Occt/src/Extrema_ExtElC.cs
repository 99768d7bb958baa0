/*
 * Wraps a native Extrema_ExtElC object and exposes only reads of its results: done state, parallel
 * flag, extremum count, square distances and solution points. No method here configures or runs
 * it, so its results come from however the native object was built before wrapping. The abstract
 * base owns the pointer and frees it only when the wrapper was built as owning. Each query
 * forwards the stored pointer to NativeMethods and then keeps the wrapper reachable until the
 * native call returns.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract class ExtElCBase : IDisposable
    {
        #region Initialisation and Tear-down
        /// <summary>
        /// Raw native pointer. It is null after release or InitMode construction, and every query
        /// forwards it unchecked.
        /// </summary>
        protected unsafe global::Extrema_ExtElC* _NativeInstance;
        /// <summary>
        /// When false, the wrapper never frees the native memory and only drops its pointer.
        /// </summary>
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Calls delete on the native instance.
        /// </summary>
        /// <remarks>
        /// This function exists as a separate step in the pattern for implementing IDisposable
        /// to provide a known function that can be overriden by inheriting classes.
        /// </remarks>
        protected virtual unsafe void DeleteInstance()
        {
            global::Extrema_ExtElC* reference = _NativeInstance;
            if (reference != null)
            {
                // Releases the block through OperatorDelete alone.
                NativeMethods.OperatorDelete(reference);
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// Standard constructor from a pointer to a native instance.
        /// </summary>
        public unsafe ExtElCBase(global::Extrema_ExtElC* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            // These defaults are overwritten immediately by the constructor arguments.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// The finalizer goes through Dispose, so an owning wrapper still frees its memory when
        /// collected.
        /// </summary>
        ~ExtElCBase()
        {
            Dispose(disposing: false);
        }

        /// <summary>
        /// A second call sees a null pointer and does nothing.
        /// </summary>
        private unsafe void ReleaseNativeInstance()
        {
            if (_NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }

                // Nulled even when no memory was freed, so IsDisposed becomes true for non-owning
                // wrappers as well.
                _NativeInstance = null;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            return _NativeInstance == null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            // Returns false for null or other types. Two wrappers are equal only when they hold
            // the same native address.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((ExtElCBase)obj)._NativeInstance;
            }

            return false;
        }

        public override unsafe int GetHashCode()
        {
            // The address is truncated to int, and the hash turns to 0 after disposal.
            return (int)(nint)_NativeInstance;
        }
        #endregion

        #region IDisposable
        /// <summary>
        /// The disposing argument is unused, so the finalizer and explicit disposal match.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            // Suppressing finalization after release stops a second release attempt by the
            // finalizer.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        #endregion

        #region InitMode
        /// <summary>
        /// Leaves no native object, so IsDisposed is true from the start.
        /// </summary>
        public unsafe ExtElCBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        public enum InitMode
        {
            Uninitialized = 0
        }
        #endregion
    }
    #region Definition
    public sealed class Extrema_ExtElC : ExtElCBase
    {
        #region Constructors
        /// <summary>
        /// Does not own the storage behind the ref and never frees it. That storage must remain
        /// valid and in place while the wrapper is used.
        /// </summary>
        public unsafe Extrema_ExtElC(ref global::Extrema_ExtElC nativeInstance) : base((global::Extrema_ExtElC*)Unsafe.AsPointer(ref nativeInstance), deleteOnFinalize: false)
        { }
        #endregion
        #region Constructors
        /// <summary>
        /// Owns the pointer, so disposal or finalization frees it.
        /// </summary>
        public unsafe Extrema_ExtElC(global::Extrema_ExtElC* nativeInstance) : base(nativeInstance, deleteOnFinalize: true)
        { }
        #endregion
        #region Properties
        /// <summary>
        /// Gets the pointer to the native instance.
        /// </summary>
        public unsafe global::Extrema_ExtElC* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }
        #endregion
        #region Methods
        /// <summary>
        /// Returns True if the distances are found.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDone()
        {
            bool result = NativeMethods.Extrema_ExtElC_IsDone(_NativeInstance);
            // Keeps the wrapper reachable through the native call so the finalizer cannot free the
            // instance during it. Every query below does the same.
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Returns true if the two curves are parallel.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsParallel()
        {
            bool result = NativeMethods.Extrema_ExtElC_IsParallel(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Returns the number of extremum distances.
        /// </summary>
        public unsafe int NbExt()
        {
            int result = NativeMethods.Extrema_ExtElC_NbExt(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe double SquareDistance()
        {
            // Fixes the index at 1, so this equals SquareDistance(1).
            double result = NativeMethods.Extrema_ExtElC_SquareDistance(_NativeInstance, 1);
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// <I>N</I> is the index of the solutions.
        /// </summary>
        public unsafe double SquareDistance(int N)
        {
            // N is not range-checked in this wrapper before it reaches native code.
            double result = NativeMethods.Extrema_ExtElC_SquareDistance(_NativeInstance, N);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe void Points(int N, Extrema_POnCurv P1, Extrema_POnCurv P2)
        {
            // Passes the native pointers of the caller's P1 and P2 rather than creating new
            // wrappers. A null P1 or P2 throws NullReferenceException before the native call.
            NativeMethods.Extrema_ExtElC_Points(_NativeInstance, N, P1.NativeInstance, P2.NativeInstance);
            GC.KeepAlive(this);
        }

        #endregion

    }
    #endregion
}
