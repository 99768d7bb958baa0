/*
 * Wraps a native Geom2dConvert_ApproxCurve pointer and forwards three queries to it: IsDone,
 * HasResult and MaxError. Each query is a single Module1 call on the stored pointer.
 * NativeApproxCurveBase owns the pointer according to the delete flag given at construction, and
 * Dispose() or the finalizer releases it through ReleaseNative and DeleteInstance. The queries
 * pass the stored pointer without checking it, so callers must query only while the wrapper is not
 * yet disposed.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract class NativeApproxCurveBase : IDisposable
    {
        protected unsafe global::Geom2dConvert_ApproxCurve* _NativeInstance;

        protected bool _DeleteOnFinalize;

        public enum InitMode
        {
            Uninitialized = 0
        }

        protected virtual unsafe void DeleteInstance()
        {
            global::Geom2dConvert_ApproxCurve* ptr = _NativeInstance;
            if (ptr != null)
            {
                global::Geom2dConvert_ApproxCurve* instance = ptr;
                // Cleanup takes two calls in this order: jqw receives the address 4 bytes into the
                // instance, and then aiop receives the instance pointer itself.
                Module1.jqw((NativeCleanupState*)((nint)instance + 4));
                Module1.aiop((void*)instance);
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// Both stores to the flag happen, and the parameter value is the one that remains.
        /// </summary>
        public unsafe NativeApproxCurveBase(global::Geom2dConvert_ApproxCurve* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public unsafe NativeApproxCurveBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        /// <summary>
        /// This runs only when Dispose() was never called, because Dispose() suppresses
        /// finalization.
        /// </summary>
        ~NativeApproxCurveBase()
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
                global::Geom2dConvert_ApproxCurve* ownInstance = _NativeInstance;
                global::Geom2dConvert_ApproxCurve* nativeInstance = ((NativeApproxCurveBase)obj)._NativeInstance;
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
            GC.KeepAlive(this);
        }
    }

    public sealed class Geom2dConvert_ApproxCurve : NativeApproxCurveBase
    {
        public unsafe Geom2dConvert_ApproxCurve(global::Geom2dConvert_ApproxCurve* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        public unsafe Geom2dConvert_ApproxCurve(global::Geom2dConvert_ApproxCurve* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }

        public unsafe global::Geom2dConvert_ApproxCurve* NativeInstance => _NativeInstance;

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDone()
        {
            // The KeepAlive after the call stops the collector from finalizing this wrapper, and
            // so releasing the native object, while Module1.anun is still using the pointer.
            bool result = Module1.anun(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool HasResult()
        {
            bool result = Module1.anum(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Returns whatever double Module1.anul reports for the stored pointer; nothing here checks
        /// IsDone first.
        /// </summary>
        public unsafe double MaxError()
        {
            double result = Module1.anul(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }
    }
}
