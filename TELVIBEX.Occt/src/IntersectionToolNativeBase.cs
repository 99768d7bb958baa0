/*
 * Manages a native ShapeFix_IntersectionTool pointer for derived wrappers. Ownership is fixed at
 * construction: deleteOnFinalize true means Release calls DeleteInstance, and false means the
 * pointer is only dropped. Both explicit Dispose and finalization release through the same path,
 * and after release the pointer is null, which IsDisposed, Equals and GetHashCode then see.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract unsafe class IntersectionToolNativeBase : IDisposable
    {
        protected global::ShapeFix_IntersectionTool* _NativeInstance;
        protected bool _DeleteOnFinalize;

        protected virtual void DeleteInstance()
        {
            var instance = _NativeInstance;
            if (instance != null)
            {
                // The pointer is cast to opencascade.chm* for the first native call. The second
                // call takes it unchanged.
                Module1.aawx((opencascade.chm*)instance);
                Module1.aiop(instance);
                _NativeInstance = null;
            }
        }

        public IntersectionToolNativeBase(global::ShapeFix_IntersectionTool* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public IntersectionToolNativeBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~IntersectionToolNativeBase()
        {
            // The finalizer passes false. Dispose(bool) ignores the flag, so both paths release
            // the same way.
            Dispose(false);
        }

        private void Release()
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
        public bool IsDisposed()
        {
            // True after release, and also for an InitMode wrapper that was never given a pointer.
            return _NativeInstance == null;
        }

        public override bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((IntersectionToolNativeBase)obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return (int)(nint)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            Release();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            // Keeps this wrapper reachable until Dispose returns, so the finalizer cannot run
            // during the release above.
            GC.KeepAlive(this);
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }
}
