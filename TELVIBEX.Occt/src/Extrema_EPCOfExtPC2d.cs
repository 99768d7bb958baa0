/*
 * Wraps a native Extrema_EPCOfExtPC2d object that works on a 2D curve adaptor. Managed code gives
 * it a curve, a sample count, a parameter range and tolerances, then reads back extremum results.
 * The abstract base holds the raw pointer and decides on release whether to free it. The sealed
 * class forwards each call to NativeMethods with that pointer. The Initialize overloads accept the
 * curve and numeric settings together or separately, and results are read through IsDone, NbExt,
 * SquareDistance and IsMin.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract class EpcExtPc2dBase : IDisposable
    {
        #region Initialisation and Tear-down
        /// <summary>
        /// Raw native pointer. It is null once released or when built through InitMode, and it is
        /// forwarded without checks.
        /// </summary>
        protected unsafe global::Extrema_EPCOfExtPC2d* _NativeInstance;
        /// <summary>
        /// When false, the native memory is left alone on release and only the pointer is cleared.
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
            global::Extrema_EPCOfExtPC2d* ptr = _NativeInstance;
            if (ptr != null)
            {
                global::Extrema_EPCOfExtPC2d* ptr2 = ptr;
                // Destructs the Extrema_PCFOfEPCOfExtPC2d member at byte offset 40, then frees the
                // whole block with OperatorDelete. The order matters because the destructor runs
                // on memory that OperatorDelete gives back.
                NativeMethods.Extrema_PCFOfEPCOfExtPC2d_Destruct((global::Extrema_PCFOfEPCOfExtPC2d*)((nint)ptr2 + 40));
                NativeMethods.OperatorDelete(ptr2);
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// Standard constructor from a pointer to a native instance.
        /// </summary>
        public unsafe EpcExtPc2dBase(global::Extrema_EPCOfExtPC2d* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            // Both defaults are overwritten on the next two lines, so only the arguments decide
            // the state.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Uses the same release path as Dispose, so an owning wrapper frees its native object when
        /// it is collected without being disposed.
        /// </summary>
        ~EpcExtPc2dBase()
        {
            Dispose(disposing: false);
        }

        /// <summary>
        /// Later calls find a null pointer and do nothing, so double disposal is harmless.
        /// </summary>
        private unsafe void ReleaseNativeInstance()
        {
            if (_NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }

                // Cleared in every case, so a non-owning wrapper also reads as disposed
                // afterwards.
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
            // A null or foreign-typed obj gives false. Two wrappers over one native address are
            // equal.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((EpcExtPc2dBase)obj)._NativeInstance;
            }

            return false;
        }

        public override unsafe int GetHashCode()
        {
            // Truncates the address to int, so the hash becomes 0 once the wrapper is disposed.
            return (int)(nint)_NativeInstance;
        }
        #endregion

        #region IDisposable
        /// <summary>
        /// The disposing argument has no effect, and both callers get identical behaviour.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            // Stops the finalizer from repeating the release after an explicit Dispose.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        #endregion

        #region InitMode
        /// <summary>
        /// Produces a wrapper without a native object, so IsDisposed is already true.
        /// </summary>
        public unsafe EpcExtPc2dBase(InitMode init)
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
    public sealed class Extrema_EPCOfExtPC2d : EpcExtPc2dBase
    {
        #region Constructors
        /// <summary>
        /// Points at storage the caller keeps. Because deleteOnFinalize is false it is never freed
        /// here, and it must not move while the wrapper is in use.
        /// </summary>
        public unsafe Extrema_EPCOfExtPC2d(ref global::Extrema_EPCOfExtPC2d nativeInstance) : base((global::Extrema_EPCOfExtPC2d*)Unsafe.AsPointer(ref nativeInstance), deleteOnFinalize: false)
        { }
        #endregion
        #region Constructors
        /// <summary>
        /// The wrapper owns this pointer and frees it on release.
        /// </summary>
        public unsafe Extrema_EPCOfExtPC2d(global::Extrema_EPCOfExtPC2d* nativeInstance) : base(nativeInstance, deleteOnFinalize: true)
        { }
        #endregion
        #region Properties
        /// <summary>
        /// Gets the pointer to the native instance.
        /// </summary>
        public unsafe global::Extrema_EPCOfExtPC2d* NativeInstance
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
            // Sends sample count, range and tolerances without any curve argument.
            NativeMethods.Extrema_EPCOfExtPC2d_Initialize(_NativeInstance, NbU, Umin, Usup, TolU, TolF);
            // Holds the wrapper alive until the native call returns, so the finalizer cannot free
            // the instance mid-call. Every method below repeats this step.
            GC.KeepAlive(this);
        }

        public unsafe void Initialize(Adaptor2d_Curve2d C)
        {
            // Forwards only the curve. A null C throws NullReferenceException before reaching
            // native code.
            NativeMethods.Extrema_EPCOfExtPC2d_Initialize(_NativeInstance, C.NativeInstance);
            GC.KeepAlive(this);
        }

        public unsafe void Initialize(Adaptor2d_Curve2d C, int NbU, double Umin, double Usup, double TolU, double TolF)
        {
            // Combines the curve with every numeric setting, in the same order as the curve-less
            // overload.
            NativeMethods.Extrema_EPCOfExtPC2d_Initialize(_NativeInstance, C.NativeInstance, NbU, Umin, Usup, TolU, TolF);
            GC.KeepAlive(this);
        }

        public unsafe void Initialize(Adaptor2d_Curve2d C, int NbU, double TolU, double TolF)
        {
            // Omits Umin and Usup, so no range is sent from here.
            NativeMethods.Extrema_EPCOfExtPC2d_Initialize(_NativeInstance, C.NativeInstance, NbU, TolU, TolF);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns True if the distances are found.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDone()
        {
            bool result = NativeMethods.Extrema_EPCOfExtPC2d_IsDone(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe int NbExt()
        {
            int result = NativeMethods.Extrema_EPCOfExtPC2d_NbExt(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe double SquareDistance(int N)
        {
            // The index N is passed straight through, with no check against NbExt in this wrapper.
            double result = NativeMethods.Extrema_EPCOfExtPC2d_SquareDistance(_NativeInstance, N);
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Returns True if the distance number "N" is a minimum distance.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsMin(int N)
        {
            // Uses the same unchecked N, so it reports on the solution that SquareDistance(N)
            // measures.
            bool result = NativeMethods.Extrema_EPCOfExtPC2d_IsMin(_NativeInstance, N);
            GC.KeepAlive(this);
            return result;
        }

        #endregion

    }
    #endregion
}
