using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Wraps a native Extrema_ExtCC pointer. _DeleteOnFinalize decides whether release destroys the
    /// native object or only forgets the address.
    /// </summary>
    public abstract class ExtCcBase : IDisposable
    {
        #region Initialisation and Tear-down
        protected unsafe global::Extrema_ExtCC* _NativeInstance;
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
            global::Extrema_ExtCC* reference = _NativeInstance;
            if (reference != null)
            {
                // Teardown is this one native call; unlike the wrappers that free through
                // OperatorDelete, none follows it here.
                NativeMethods.Extrema_ExtCC_ScalarDeletingDestructor(reference, 1u);
                // With the field cleared, further release attempts do nothing.
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// Standard constructor from a pointer to a native instance.
        /// </summary>
        public unsafe ExtCcBase(global::Extrema_ExtCC* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            // Temporary defaults, overwritten by the arguments on the next two lines.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        ~ExtCcBase()
        {
            // The disposing argument is ignored, so the finalizer takes the same release path as
            // Dispose.
            Dispose(disposing: false);
        }

        private unsafe void ReleaseNativeInstance()
        {
            if (_NativeInstance != null)
            {
                // Only an owning wrapper deletes; a borrowed one just drops its address.
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }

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
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                // Compares native addresses; null and other types give false.
                return _NativeInstance == ((ExtCcBase)obj)._NativeInstance;
            }

            return false;
        }

        public override unsafe int GetHashCode()
        {
            // Truncates the address to 32 bits on 64-bit and yields 0 once disposed, so the hash
            // changes at Dispose.
            return (int)(nint)_NativeInstance;
        }
        #endregion

        #region IDisposable
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            // Follows the release so the finalizer cannot repeat it.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        #endregion

        #region InitMode
        /// <summary>
        /// No native object is attached; IsDisposed is true immediately.
        /// </summary>
        public unsafe ExtCcBase(InitMode init)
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
    public sealed class Extrema_ExtCC : ExtCcBase
    {
        #region Constructors
        /// <summary>
        /// Borrowed: the referenced native storage must keep its address and outlive this wrapper.
        /// </summary>
        public unsafe Extrema_ExtCC(ref global::Extrema_ExtCC nativeInstance) : base((global::Extrema_ExtCC*)Unsafe.AsPointer(ref nativeInstance), deleteOnFinalize: false)
        { }
        #endregion
        #region Constructors
        /// <summary>
        /// Owned: Dispose or the finalizer deletes this pointer.
        /// </summary>
        public unsafe Extrema_ExtCC(global::Extrema_ExtCC* nativeInstance) : base(nativeInstance, deleteOnFinalize: true)
        { }
        #endregion
        #region Properties
        /// <summary>
        /// Gets the pointer to the native instance.
        /// </summary>
        public unsafe global::Extrema_ExtCC* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }
        #endregion
        #region Methods
        /// <summary>
        /// Initializes the fields of the algorithm.
        /// </summary>
        public unsafe void Initialize(Adaptor3d_Curve C1, Adaptor3d_Curve C2, double U1, double U2, double V1, double V2)
        {
            // Both curve tolerances fall back to 1E-10 here. U1 and U2 bound C1, and V1 and V2
            // bound C2.
            NativeMethods.Extrema_ExtCC_Initialize(_NativeInstance, C1.NativeInstance, C2.NativeInstance, U1, U2, V1, V2, 1E-10, 1E-10);
            GC.KeepAlive(this);
        }

        public unsafe void Initialize(Adaptor3d_Curve C1, Adaptor3d_Curve C2, double U1, double U2, double V1, double V2, double TolC1)
        {
            // Only TolC2 falls back to 1E-10; TolC1 is taken as given.
            NativeMethods.Extrema_ExtCC_Initialize(_NativeInstance, C1.NativeInstance, C2.NativeInstance, U1, U2, V1, V2, TolC1, 1E-10);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Initializes the fields of the algorithm.
        /// TolC1 : is the tolerance used to calculate intersections between points of the first curve
        /// TolC2 : is the tolerance used to calculate intersections between points of the second curve
        /// </summary>
        public unsafe void Initialize(Adaptor3d_Curve C1, Adaptor3d_Curve C2, double U1, double U2, double V1, double V2, double TolC1, double TolC2)
        {
            NativeMethods.Extrema_ExtCC_Initialize(_NativeInstance, C1.NativeInstance, C2.NativeInstance, U1, U2, V1, V2, TolC1, TolC2);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Initializes the fields of the algorithm.
        /// </summary>
        public unsafe void Initialize(Adaptor3d_Curve C1, Adaptor3d_Curve C2)
        {
            // No ranges are passed, and both tolerances default to 1E-10.
            NativeMethods.Extrema_ExtCC_Initialize(_NativeInstance, C1.NativeInstance, C2.NativeInstance, 1E-10, 1E-10);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Initializes the fields of the algorithm.
        /// </summary>
        public unsafe void Initialize(Adaptor3d_Curve C1, Adaptor3d_Curve C2, double TolC1)
        {
            // TolC2 defaults to 1E-10.
            NativeMethods.Extrema_ExtCC_Initialize(_NativeInstance, C1.NativeInstance, C2.NativeInstance, TolC1, 1E-10);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Initializes the fields of the algorithm.
        /// </summary>
        public unsafe void Initialize(Adaptor3d_Curve C1, Adaptor3d_Curve C2, double TolC1, double TolC2)
        {
            NativeMethods.Extrema_ExtCC_Initialize(_NativeInstance, C1.NativeInstance, C2.NativeInstance, TolC1, TolC2);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Sets the rank-th curve in the minimum distance calculation. If 'rank' = 1, we set the first curve. If 'rank' = 2, we set the second curve.
        /// </summary>
        public unsafe void SetCurve(int theRank, Adaptor3d_Curve C, double Uinf, double Usup)
        {
            // theRank selects which curve is replaced. The other curve keeps its current setup.
            NativeMethods.Extrema_ExtCC_SetCurve(_NativeInstance, theRank, C.NativeInstance, Uinf, Usup);
            GC.KeepAlive(this);
        }

        public unsafe void SetCurve(int theRank, Adaptor3d_Curve C)
        {
            NativeMethods.Extrema_ExtCC_SetCurve(_NativeInstance, theRank, C.NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Sets the bounding values of the rank-th curve in the calculation of minimum distance.
        /// </summary>
        public unsafe void SetRange(int theRank, double Uinf, double Usup)
        {
            // Changes bounds only, for the curve chosen by theRank; the curve itself stays as set.
            NativeMethods.Extrema_ExtCC_SetRange(_NativeInstance, theRank, Uinf, Usup);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Sets the tolerance of the rank-th curve in the calculation of minimum distance.
        /// </summary>
        public unsafe void SetTolerance(int theRank, double Tol)
        {
            NativeMethods.Extrema_ExtCC_SetTolerance(_NativeInstance, theRank, Tol);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Performs the distance computation.
        /// </summary>
        public unsafe void Perform()
        {
            // Run this once curves, ranges and tolerances are set. The result queries below read
            // what it computed.
            NativeMethods.Extrema_ExtCC_Perform(_NativeInstance);
            // Keeps the wrapper alive until the native computation returns, so the finalizer
            // cannot free the object mid-call.
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns True if the distances are found.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDone()
        {
            // When this is false, the index-based queries have no solutions to read.
            bool result = NativeMethods.Extrema_ExtCC_IsDone(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Returns the number of extremum distances.
        /// </summary>
        public unsafe int NbExt()
        {
            int result = NativeMethods.Extrema_ExtCC_NbExt(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Returns True if two curves are parallel.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsParallel()
        {
            bool result = NativeMethods.Extrema_ExtCC_IsParallel(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Returns the square distance of the first extremum.
        /// </summary>
        public unsafe double SquareDistance()
        {
            // Index 1 is the first extremum. The value is squared, so 2.25 means 1.5.
            double result = NativeMethods.Extrema_ExtCC_SquareDistance(_NativeInstance, 1);
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// <I>N</I> is the index of the solutions.
        /// </summary>
        public unsafe double SquareDistance(int N)
        {
            // N runs from 1 to NbExt().
            double result = NativeMethods.Extrema_ExtCC_SquareDistance(_NativeInstance, N);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe void Points(int N, Extrema_POnCurv P1, Extrema_POnCurv P2)
        {
            // Writes in place: P1 receives the point on C1 and P2 the point on C2 for solution N.
            NativeMethods.Extrema_ExtCC_Points(_NativeInstance, N, P1.NativeInstance, P2.NativeInstance);
            GC.KeepAlive(this);
        }

        public unsafe void SetSingleSolutionFlag([MarshalAs(UnmanagedType.U1)] bool theSingleSolutionFlag)
        {
            // Set this before Perform. With true, only one found solution is returned.
            NativeMethods.Extrema_ExtCC_SetSingleSolutionFlag(_NativeInstance, theSingleSolutionFlag);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns the flag defining whether only one found solution should be returned.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool GetSingleSolutionFlag()
        {
            bool result = NativeMethods.Extrema_ExtCC_GetSingleSolutionFlag(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        #endregion

    }
    #endregion
}
