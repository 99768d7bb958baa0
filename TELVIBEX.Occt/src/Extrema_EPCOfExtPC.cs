/*
 * Wraps a native Extrema_EPCOfExtPC object that works on a 3D curve adaptor. Managed code uses it
 * to pass a curve, a sample count, a parameter range and two tolerances, then read back extremum
 * results. The abstract base owns the raw pointer and its release, and the sealed class forwards
 * every call to NativeMethods with the stored pointer. The Initialize overloads let the curve and
 * the numeric settings be given together or in separate calls. Results are read through IsDone,
 * NbExt, SquareDistance and IsMin.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract class EpcExtPcBase : IDisposable
    {
        #region Initialisation and Tear-down
        /// <summary>
        /// Raw native pointer. It is null after release or after the InitMode constructor, and
        /// methods pass it on without checking.
        /// </summary>
        protected unsafe global::Extrema_EPCOfExtPC* _NativeInstance;
        /// <summary>
        /// When false, release drops the pointer without freeing anything.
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
            global::Extrema_EPCOfExtPC* ptr = _NativeInstance;
            if (ptr != null)
            {
                global::Extrema_EPCOfExtPC* ptr2 = ptr;
                // Runs the destructor of the Extrema_PCFOfEPCOfExtPC member found at byte offset
                // 40 inside the block, then frees the whole block. The destructor must come before
                // OperatorDelete, which releases that memory.
                NativeMethods.Extrema_PCFOfEPCOfExtPC_Destruct((global::Extrema_PCFOfEPCOfExtPC*)((nint)ptr2 + 40));
                NativeMethods.OperatorDelete(ptr2);
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// Standard constructor from a pointer to a native instance.
        /// </summary>
        public unsafe EpcExtPcBase(global::Extrema_EPCOfExtPC* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            // The defaults set here are replaced at once by the argument values.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// The finalizer reuses the Dispose path, so an owning wrapper frees its native object even
        /// if Dispose is never called.
        /// </summary>
        ~EpcExtPcBase()
        {
            Dispose(disposing: false);
        }

        /// <summary>
        /// After the first run the pointer is null, so further calls do nothing.
        /// </summary>
        private unsafe void ReleaseNativeInstance()
        {
            if (_NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }

                // The pointer is cleared whether or not memory was freed, so IsDisposed turns true
                // for non-owning wrappers too.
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
            // Returns false for null or a foreign type. Otherwise equality means both wrappers
            // point at the same native address.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((EpcExtPcBase)obj)._NativeInstance;
            }

            return false;
        }

        public override unsafe int GetHashCode()
        {
            // The hash is the pointer truncated to int, and it becomes 0 after disposal.
            return (int)(nint)_NativeInstance;
        }
        #endregion

        #region IDisposable
        /// <summary>
        /// The flag is not read, so the finalizer and Dispose behave the same.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            // Prevents a later finalizer pass once the native object has already been released
            // here.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        #endregion

        #region InitMode
        /// <summary>
        /// Builds a wrapper with a null pointer that IsDisposed already reports as released.
        /// </summary>
        public unsafe EpcExtPcBase(InitMode init)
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
    public sealed class Extrema_EPCOfExtPC : EpcExtPcBase
    {
        #region Constructors
        /// <summary>
        /// Non-owning: the wrapper points into caller storage that it never frees. That storage has
        /// to stay in place and alive for the wrapper's lifetime.
        /// </summary>
        public unsafe Extrema_EPCOfExtPC(ref global::Extrema_EPCOfExtPC nativeInstance) : base((global::Extrema_EPCOfExtPC*)Unsafe.AsPointer(ref nativeInstance), deleteOnFinalize: false)
        { }
        #endregion
        #region Constructors
        /// <summary>
        /// Owning: release destructs and frees the pointed-to object.
        /// </summary>
        public unsafe Extrema_EPCOfExtPC(global::Extrema_EPCOfExtPC* nativeInstance) : base(nativeInstance, deleteOnFinalize: true)
        { }
        #endregion
        #region Properties
        /// <summary>
        /// Gets the pointer to the native instance.
        /// </summary>
        public unsafe global::Extrema_EPCOfExtPC* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }
        #endregion
        #region Methods
        public unsafe void Initialize(int NbU, double Umin, double Usup, double TolU, double TolF)
        {
            // Carries the sample count, bounds and tolerances without a curve argument.
            NativeMethods.Extrema_EPCOfExtPC_Initialize(_NativeInstance, NbU, Umin, Usup, TolU, TolF);
            // Keeps the wrapper reachable through the native call so the finalizer cannot free the
            // instance during it. Every method below does the same.
            GC.KeepAlive(this);
        }

        public unsafe void Initialize(Adaptor3d_Curve C)
        {
            // Passes only the curve pointer. A null C raises NullReferenceException before the
            // native call.
            NativeMethods.Extrema_EPCOfExtPC_Initialize(_NativeInstance, C.NativeInstance);
            GC.KeepAlive(this);
        }

        public unsafe void Initialize(Adaptor3d_Curve C, int NbU, double Umin, double Usup, double TolU, double TolF)
        {
            // Passes the curve and all numeric settings in one call, in the same order as the
            // curve-less overload.
            NativeMethods.Extrema_EPCOfExtPC_Initialize(_NativeInstance, C.NativeInstance, NbU, Umin, Usup, TolU, TolF);
            GC.KeepAlive(this);
        }

        public unsafe void Initialize(Adaptor3d_Curve C, int NbU, double TolU, double TolF)
        {
            // Has no Umin or Usup arguments, so no range is passed from this side.
            NativeMethods.Extrema_EPCOfExtPC_Initialize(_NativeInstance, C.NativeInstance, NbU, TolU, TolF);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns True if the distances are found.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDone()
        {
            bool result = NativeMethods.Extrema_EPCOfExtPC_IsDone(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe int NbExt()
        {
            int result = NativeMethods.Extrema_EPCOfExtPC_NbExt(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe double SquareDistance(int N)
        {
            // N goes to the native call unchecked, and this wrapper does no bounds test against
            // NbExt.
            double result = NativeMethods.Extrema_EPCOfExtPC_SquareDistance(_NativeInstance, N);
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Returns True if the distance number "N" is a minimum distance.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsMin(int N)
        {
            // Uses the same unchecked index N, so it describes the solution whose value
            // SquareDistance(N) returns.
            bool result = NativeMethods.Extrema_EPCOfExtPC_IsMin(_NativeInstance, N);
            GC.KeepAlive(this);
            return result;
        }

        #endregion

    }
    #endregion
}
