/*
 * Wraps a native Geom2dConvert_CompCurveToBSplineCurve pointer with one operation, Clear, which is
 * forwarded to Module1.anty. NativeCompCurveBase keeps the pointer private protected and its
 * pointer constructor internal, so only code in this assembly can attach a native object. Disposal
 * follows a fixed chain. Dispose() or the finalizer calls Dispose(bool), which calls
 * ReleaseNative. ReleaseNative calls DeleteInstance when the wrapper owns the pointer and then
 * nulls the field.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract class NativeCompCurveBase : IDisposable
    {
        private protected unsafe global::Geom2dConvert_CompCurveToBSplineCurve* _NativeInstance;

        protected bool _DeleteOnFinalize;

        public enum InitMode
        {
            Uninitialized = 0
        }

        protected virtual unsafe void DeleteInstance()
        {
            global::Geom2dConvert_CompCurveToBSplineCurve* ptr = _NativeInstance;
            if (ptr != null)
            {
                global::Geom2dConvert_CompCurveToBSplineCurve* instance = ptr;
                // This is the same two-step cleanup as the Bezier wrapper: jqw on the instance
                // pointer, then aiop, then the field is nulled.
                Module1.jqw((NativeCleanupState*)instance);
                Module1.aiop((void*)instance);
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// _DeleteOnFinalize is first set to true and then overwritten with deleteOnFinalize, so
        /// the argument decides ownership.
        /// </summary>
        internal unsafe NativeCompCurveBase(global::Geom2dConvert_CompCurveToBSplineCurve* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public unsafe NativeCompCurveBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~NativeCompCurveBase()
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
            // Only addresses are compared, so two wrappers around the same native object are equal
            // even if just one of them owns it.
            if (GetType().IsInstanceOfType(obj))
            {
                global::Geom2dConvert_CompCurveToBSplineCurve* ownInstance = _NativeInstance;
                global::Geom2dConvert_CompCurveToBSplineCurve* nativeInstance = ((NativeCompCurveBase)obj)._NativeInstance;
                GC.KeepAlive(this);
                return ownInstance == nativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            return (int)(nint)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNative();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            // Keeps this object reachable until SuppressFinalize has returned.
            GC.KeepAlive(this);
        }
    }

    public sealed partial class Geom2dConvert_CompCurveToBSplineCurve : NativeCompCurveBase
    {
        /// <summary>
        /// The single-argument form never owns the pointer: passing false means disposal clears the
        /// field but skips DeleteInstance.
        /// </summary>
        internal unsafe Geom2dConvert_CompCurveToBSplineCurve(global::Geom2dConvert_CompCurveToBSplineCurve* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        internal unsafe Geom2dConvert_CompCurveToBSplineCurve(global::Geom2dConvert_CompCurveToBSplineCurve* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }

        internal unsafe global::Geom2dConvert_CompCurveToBSplineCurve* NativeInstance => _NativeInstance;

        /// <summary>
        /// Acts on the native object in place; the wrapper and its ownership do not change.
        /// </summary>
        public unsafe void Clear()
        {
            Module1.anty(_NativeInstance);
            GC.KeepAlive(this);
        }
    }
}
