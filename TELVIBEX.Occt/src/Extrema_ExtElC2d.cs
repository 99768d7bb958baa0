/*
 * Wraps a native Extrema_ExtElC2d object and exposes only read access to its results: done state,
 * parallel flag, extremum count, square distances and the matching 2D points. Nothing here
 * configures or runs the computation, so results depend on how the native object was set up before
 * wrapping. The abstract base holds the pointer and frees it only when the wrapper owns it. Every
 * query forwards the pointer to NativeMethods and keeps the wrapper alive until the call returns.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract class ExtElC2dBase : IDisposable
    {
        #region Initialisation and Tear-down
        /// <summary>
        /// Raw native pointer. It is null after release or InitMode construction, and it is
        /// forwarded without checks.
        /// </summary>
        protected unsafe global::Extrema_ExtElC2d* _NativeInstance;
        /// <summary>
        /// When false, release just forgets the pointer.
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
            global::Extrema_ExtElC2d* reference = _NativeInstance;
            if (reference != null)
            {
                // The block is freed through OperatorDelete alone.
                NativeMethods.OperatorDelete(reference);
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// Standard constructor from a pointer to a native instance.
        /// </summary>
        public unsafe ExtElC2dBase(global::Extrema_ExtElC2d* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            // Overwritten at once by the argument values on the next two lines.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// An owning wrapper that is never disposed is still freed here through the shared Dispose
        /// path.
        /// </summary>
        ~ExtElC2dBase()
        {
            Dispose(disposing: false);
        }

        /// <summary>
        /// Once the pointer is null, further calls have no effect.
        /// </summary>
        private unsafe void ReleaseNativeInstance()
        {
            if (_NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }

                // Cleared regardless of ownership, so IsDisposed becomes true either way.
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
            // False for null or mismatched types. Otherwise equality compares native addresses
            // only.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((ExtElC2dBase)obj)._NativeInstance;
            }

            return false;
        }

        public override unsafe int GetHashCode()
        {
            // The truncated address is used as the hash, so it becomes 0 after disposal.
            return (int)(nint)_NativeInstance;
        }
        #endregion

        #region IDisposable
        /// <summary>
        /// The disposing argument is never read.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            // Stops the finalizer from attempting the release again.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        #endregion

        #region InitMode
        /// <summary>
        /// Creates a wrapper that holds no native object.
        /// </summary>
        public unsafe ExtElC2dBase(InitMode init)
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
    public sealed class Extrema_ExtElC2d : ExtElC2dBase
    {
        #region Constructors
        /// <summary>
        /// Non-owning: the caller's storage is never freed here and must stay in place while used.
        /// </summary>
        public unsafe Extrema_ExtElC2d(ref global::Extrema_ExtElC2d nativeInstance) : base((global::Extrema_ExtElC2d*)Unsafe.AsPointer(ref nativeInstance), deleteOnFinalize: false)
        { }
        #endregion
        #region Constructors
        /// <summary>
        /// Owning: release frees this object.
        /// </summary>
        public unsafe Extrema_ExtElC2d(global::Extrema_ExtElC2d* nativeInstance) : base(nativeInstance, deleteOnFinalize: true)
        { }
        #endregion
        #region Properties
        /// <summary>
        /// Gets the pointer to the native instance.
        /// </summary>
        public unsafe global::Extrema_ExtElC2d* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }
        #endregion
        #region Methods
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDone()
        {
            bool result = NativeMethods.Extrema_ExtElC2d_IsDone(_NativeInstance);
            // Keeps the wrapper reachable until the native call returns. Every query below repeats
            // this.
            GC.KeepAlive(this);
            return result;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsParallel()
        {
            bool result = NativeMethods.Extrema_ExtElC2d_IsParallel(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe int NbExt()
        {
            int result = NativeMethods.Extrema_ExtElC2d_NbExt(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe double SquareDistance()
        {
            // The index is fixed at 1, so this is the same as SquareDistance(1).
            double result = NativeMethods.Extrema_ExtElC2d_SquareDistance(_NativeInstance, 1);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe double SquareDistance(int N)
        {
            // N is passed through without a bounds check against NbExt.
            double result = NativeMethods.Extrema_ExtElC2d_SquareDistance(_NativeInstance, N);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe void Points(int N, Extrema_POnCurv2d P1, Extrema_POnCurv2d P2)
        {
            // Hands over the existing native pointers of P1 and P2, and a null argument throws
            // NullReferenceException before the native call.
            NativeMethods.Extrema_ExtElC2d_Points(_NativeInstance, N, P1.NativeInstance, P2.NativeInstance);
            GC.KeepAlive(this);
        }
        #endregion
    }
    #endregion
}
