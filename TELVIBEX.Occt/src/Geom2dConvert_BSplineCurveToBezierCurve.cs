/*
 * Wraps a native Geom2dConvert_BSplineCurveToBezierCurve pointer and exposes two queries, Knots
 * and NbArcs, both forwarded to Module1. The pointer field is private protected, and the pointer
 * constructors and NativeInstance are internal. As a result, only code in this assembly can attach
 * or read the raw pointer. NativeBezierBase handles release through the chain from Dispose to
 * ReleaseNative to DeleteInstance, and the delete flag decides whether the last step runs.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract class NativeBezierBase : IDisposable
    {
        /// <summary>
        /// private protected means this field is visible only to subclasses compiled into this
        /// assembly.
        /// </summary>
        private protected unsafe global::Geom2dConvert_BSplineCurveToBezierCurve* _NativeInstance;

        protected bool _DeleteOnFinalize;

        public enum InitMode
        {
            Uninitialized = 0
        }

        protected virtual unsafe void DeleteInstance()
        {
            global::Geom2dConvert_BSplineCurveToBezierCurve* ptr = _NativeInstance;
            if (ptr != null)
            {
                global::Geom2dConvert_BSplineCurveToBezierCurve* instance = ptr;
                // jqw receives the instance pointer itself, not an interior address, before aiop
                // receives the same pointer.
                Module1.jqw((NativeCleanupState*)instance);
                Module1.aiop((void*)instance);
                _NativeInstance = null;
            }
        }

        internal unsafe NativeBezierBase(global::Geom2dConvert_BSplineCurveToBezierCurve* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// This constructor is public even though the pointer constructor is internal. It leaves
        /// the pointer null, so IsDisposed is true from the start.
        /// </summary>
        public unsafe NativeBezierBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~NativeBezierBase()
        {
            Dispose(false);
        }

        private unsafe void ReleaseNative()
        {
            if (_NativeInstance != null)
            {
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
                global::Geom2dConvert_BSplineCurveToBezierCurve* ownInstance = _NativeInstance;
                global::Geom2dConvert_BSplineCurveToBezierCurve* nativeInstance = ((NativeBezierBase)obj)._NativeInstance;
                GC.KeepAlive(this);
                return ownInstance == nativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            return (int)(nint)_NativeInstance;
        }

        /// <summary>
        /// The disposing argument is not consulted, so the explicit path and the finalizer path
        /// release in the same way.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNative();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }

    public sealed partial class Geom2dConvert_BSplineCurveToBezierCurve : NativeBezierBase
    {
        internal unsafe Geom2dConvert_BSplineCurveToBezierCurve(global::Geom2dConvert_BSplineCurveToBezierCurve* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        internal unsafe Geom2dConvert_BSplineCurveToBezierCurve(global::Geom2dConvert_BSplineCurveToBezierCurve* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }

        internal unsafe global::Geom2dConvert_BSplineCurveToBezierCurve* NativeInstance => _NativeInstance;

        /// <summary>
        /// TKnots is passed by raw pointer. A null TKnots throws NullReferenceException in managed
        /// code before Module1.anud runs.
        /// </summary>
        public unsafe void Knots(TColStd_Array1OfReal TKnots)
        {
            Module1.anud(_NativeInstance, TKnots.NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The count comes straight from Module1.anuc for the stored pointer.
        /// </summary>
        public unsafe int NbArcs()
        {
            int result = Module1.anuc(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }
    }
}
