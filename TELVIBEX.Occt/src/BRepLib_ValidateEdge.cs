using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract partial class ValidateEdgeHandle : System.IDisposable
    {
        /// <summary>
        /// The pointer is null once released. Owned objects are deleted through DeleteInstance.
        /// </summary>
        protected unsafe global::BRepLib_ValidateEdge* _NativeInstance;
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Defaults are set first and then replaced, so deleteOnFinalize alone decides ownership.
        /// </summary>
        public unsafe ValidateEdgeHandle(global::BRepLib_ValidateEdge* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public unsafe ValidateEdgeHandle(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        /// <summary>
        /// The pointer is cleared at the end, so a second call does nothing.
        /// </summary>
        private unsafe void ReleaseNativeInstance()
        {
            if ((this == null || _NativeInstance == null) == false)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed() => this == null || _NativeInstance == null;

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            // A null or unrelated obj gives false. Equality means the same native address.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                var other = (ValidateEdgeHandle)obj;
                return _NativeInstance == other._NativeInstance;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Only the low 32 bits of the address are used in a 64-bit process, so equal hashes do not
        /// prove the objects are equal.
        /// </summary>
        public override unsafe int GetHashCode() => (int) _NativeInstance;

        /// <summary>
        /// Both paths release at once. The flag only tells Dispose apart from finalization.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                ReleaseNativeInstance();
            }
            else
            {
                // this is a finalizer invocation
                // free native resources right away if it hasn't been done yet
                ReleaseNativeInstance();
            }
        }

        public enum InitMode
        {
            Uninitialized = 0
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~ValidateEdgeHandle()
        {
            Dispose(false);
        }
    }

    /// <summary>
    /// This class build 3d curve of edge from the following priority:
    /// 1) edge has 3d curve
    /// 2) If edge has 2d curve extracts 3d curve, from this 2d curve.
    /// 3) Interpolation between Vfirst and Vlast.
    /// </summary>
    public sealed unsafe class BRepLib_ValidateEdge : ValidateEdgeHandle
    {
        /// <summary>
        /// Initializes a new instance over an existing native object.
        /// </summary>
        public BRepLib_ValidateEdge(global::BRepLib_ValidateEdge* nativeInstance) : base(nativeInstance, false)
        {
        }

        /// <summary>
        /// Initializes a new instance over an existing native object.
        /// </summary>
        public BRepLib_ValidateEdge(global::BRepLib_ValidateEdge* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
        {
        }

        /// <summary>
        /// Returns the native object handle.
        /// </summary>
        public new global::BRepLib_ValidateEdge* NativeInstance => _NativeInstance;

        /// <summary>
        /// Method of checking tolerance (default).
        /// </summary>
        /// <param name="theIsExact">(Method of checking tolerance (exact or inexact))</param>
        public void SetExactMethod([MarshalAs(UnmanagedType.U1)] bool theIsExact)
        {
            *(bool*)((byte*)_NativeInstance + 34) = theIsExact;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns Method of checking tolerance.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsExactMethod()
        {
            // Reads the byte at offset 34, where any nonzero value counts as exact. SetExactMethod
            // writes this same byte.
            bool ret = *((byte*)_NativeInstance + 34) != 0;
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Flag of multithreading for computing deviation.
        /// </summary>
        /// <param name="theIsMultiThread">(Flag of multithreading for computing deviation)</param>
        public void SetParallel([MarshalAs(UnmanagedType.U1)] bool theIsMultiThread)
        {
            *(bool*)((byte*)_NativeInstance + 35) = theIsMultiThread;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns Flag of multithreading for computing deviation.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsParallel()
        {
            // Offset 35 is the byte right after the exact flag at 34. SetParallel writes there
            // too.
            bool ret = *((byte*)_NativeInstance + 35) != 0;
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Sets count of control points for inexact method (default 22).
        /// </summary>
        /// <param name="theControlPointsNumber">(Count of control points)</param>
        public void SetControlPointsNumber(int theControlPointsNumber)
        {
            *(int*)((byte*)_NativeInstance + 12) = theControlPointsNumber;
            // The count is written to offset 12 as is, so zero or negative values are not rejected
            // here. Per its summary, it affects the inexact method.
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Checks edge.
        /// </summary>
        public void Process()
        {
            // Flags and the control point count must be set before this call, since they sit in
            // the native object that alfq receives.
            Module1.alfq(NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns is done or not.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDone()
        {
            // No native call is made: the done flag is the byte at offset 33, just before the
            // exact flag.
            bool ret = *((byte*)_NativeInstance + 33) != 0;
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Returns "true" if the true deviation is less or equal to the tolerance, "false" is return otherwise.
        /// </summary>
        /// <param name="theToleranceToCheck">(Tolerance for checking)</param>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool CheckTolerance(double theToleranceToCheck)
        {
            // theToleranceToCheck is passed unchanged. True means the deviation is within it.
            bool ret = Module1.alfp(NativeInstance, theToleranceToCheck);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Returns true deviation.
        /// </summary>
        public double GetMaxDistance()
        {
            // Per its summary this is the true deviation, so read it after Process().
            double ret = Module1.alfo(NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }
    }
}
