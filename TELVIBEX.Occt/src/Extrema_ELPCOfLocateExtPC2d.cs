/*
 * Wraps a native Extrema_ELPCOfLocateExtPC2d object so managed code can set it up over a parameter
 * range of a 2D curve and read back the extremum distances it reports. The abstract base holds the
 * raw pointer and releases it, and the sealed class adds the calls that forward to NativeMethods.
 * Each forwarding call passes the stored pointer unchanged and then keeps the wrapper reachable
 * until the native call returns. Callers run Initialize, check IsDone, then read NbExt,
 * SquareDistance and IsMin. Whether the native memory is freed on release depends on which
 * constructor built the wrapper.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract class ElpcLocateExtPc2dBase : IDisposable
    {
        #region Initialisation and Tear-down
        /// <summary>
        /// Raw native pointer. It is null after release or after the InitMode constructor, and
        /// every method forwards it without a null check.
        /// </summary>
        protected unsafe global::Extrema_ELPCOfLocateExtPC2d* _NativeInstance;
        /// <summary>
        /// When false, release only forgets the pointer and leaves the native memory to whoever
        /// owns it.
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
            global::Extrema_ELPCOfLocateExtPC2d* reference = _NativeInstance;
            if (reference != null)
            {
                // The native destructor runs before OperatorDelete frees the block, because the
                // destructor still needs that memory to be valid.
                NativeMethods.Extrema_ELPCOfLocateExtPC2d_Destruct(reference);
                NativeMethods.OperatorDelete(reference);
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// Standard constructor from a pointer to a native instance.
        /// </summary>
        public unsafe ElpcLocateExtPc2dBase(global::Extrema_ELPCOfLocateExtPC2d* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            // The first two assignments are overwritten at once, so the final state comes only
            // from the arguments.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// The finalizer takes the same release path as Dispose, so an owning wrapper that was
        /// never disposed still frees its native object when it is collected.
        /// </summary>
        ~ElpcLocateExtPc2dBase()
        {
            Dispose(disposing: false);
        }

        /// <summary>
        /// Repeated calls do nothing after the first one, because the pointer is null by then.
        /// </summary>
        private unsafe void ReleaseNativeInstance()
        {
            if (_NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }

                // The pointer is cleared even when nothing was freed, so a non-owning wrapper also
                // reports IsDisposed afterwards.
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
            // IsInstanceOfType returns false for null and for unrelated types, so Equals returns
            // false in those cases. Two wrappers around the same native address compare equal.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((ElpcLocateExtPc2dBase)obj)._NativeInstance;
            }

            return false;
        }

        public override unsafe int GetHashCode()
        {
            // The pointer is truncated to 32 bits. A disposed wrapper hashes to 0, so its hash
            // changes once it is disposed.
            return (int)(nint)_NativeInstance;
        }
        #endregion

        #region IDisposable
        /// <summary>
        /// The disposing flag is ignored, so the finalizer and explicit disposal do the same work.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            // Finalization is suppressed after the release, so the finalizer does not run a second
            // pass. KeepAlive holds the object reachable until this point.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        #endregion

        #region InitMode
        /// <summary>
        /// Leaves the pointer null, so IsDisposed is true from the start.
        /// </summary>
        public unsafe ElpcLocateExtPc2dBase(InitMode init)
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
    public sealed class Extrema_ELPCOfLocateExtPC2d : ElpcLocateExtPc2dBase
    {
        #region Constructors
        /// <summary>
        /// Wraps storage the caller owns. The pointer is taken from the ref and deleteOnFinalize is
        /// false, so disposal never frees it, and that storage must stay at a fixed address while
        /// the wrapper is used.
        /// </summary>
        public unsafe Extrema_ELPCOfLocateExtPC2d(ref global::Extrema_ELPCOfLocateExtPC2d nativeInstance) : base((global::Extrema_ELPCOfLocateExtPC2d*)Unsafe.AsPointer(ref nativeInstance), deleteOnFinalize: false)
        { }
        #endregion
        #region Constructors
        /// <summary>
        /// Takes ownership, so disposing or finalizing this wrapper destructs and frees the
        /// pointed-to object.
        /// </summary>
        public unsafe Extrema_ELPCOfLocateExtPC2d(global::Extrema_ELPCOfLocateExtPC2d* nativeInstance) : base(nativeInstance, deleteOnFinalize: true)
        { }
        #endregion
        #region Properties
        /// <summary>
        /// Gets the pointer to the native instance.
        /// </summary>
        public unsafe global::Extrema_ELPCOfLocateExtPC2d* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }
        #endregion
        #region Methods
        public unsafe void Initialize(Adaptor2d_Curve2d C, double Uinf, double Usup)
        {
            // Behaves like the four-argument overload with TolF fixed at 1E-10. For example,
            // Initialize(C, 0.0, 1.0) forwards 0.0, 1.0 and 1E-10. A null C throws
            // NullReferenceException before any native call.
            NativeMethods.Extrema_ELPCOfLocateExtPC2d_Initialize(_NativeInstance, C.NativeInstance, Uinf, Usup, 1E-10);
            // Keeps the wrapper reachable until the native call ends, so the finalizer cannot free
            // the instance mid-call. Every method below repeats this step.
            GC.KeepAlive(this);
        }

        public unsafe void Initialize(Adaptor2d_Curve2d C, double Uinf, double Usup, double TolF)
        {
            NativeMethods.Extrema_ELPCOfLocateExtPC2d_Initialize(_NativeInstance, C.NativeInstance, Uinf, Usup, TolF);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns True if the distances are found.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDone()
        {
            bool result = NativeMethods.Extrema_ELPCOfLocateExtPC2d_IsDone(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe double SquareDistance(int N)
        {
            // N is forwarded unchecked, and this wrapper does no range test against NbExt.
            double result = NativeMethods.Extrema_ELPCOfLocateExtPC2d_SquareDistance(_NativeInstance, N);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe int NbExt()
        {
            int result = NativeMethods.Extrema_ELPCOfLocateExtPC2d_NbExt(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Returns True if the distance number "N" is a minimum distance.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsMin(int N)
        {
            // The same unchecked index N as SquareDistance is passed on, so a given N names the
            // same solution in both calls.
            bool result = NativeMethods.Extrema_ELPCOfLocateExtPC2d_IsMin(_NativeInstance, N);
            GC.KeepAlive(this);
            return result;
        }

        #endregion

    }
    #endregion
}
