/*
 * Wraps a native ProjLib_PrjResolve pointer in a disposable .NET object. The base class decides
 * whether releasing the wrapper frees the native object, and gives wrappers of the same address
 * equal identity. The sealed subclass exposes only the native IsDone query.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract unsafe class PrjResolveBase : IDisposable
    {
        protected global::ProjLib_PrjResolve* _NativeInstance;
        /// <summary>
        /// When true, Dispose or the finalizer frees the native object; when false, releasing only
        /// forgets the pointer.
        /// </summary>
        protected bool _DeleteOnFinalize;

        protected virtual void DeleteInstance()
        {
            global::ProjLib_PrjResolve* __instance = _NativeInstance;
            if (__instance != null)
            {
                // The field is cleared after freeing so a second release does nothing.
                Methods.OperatorDelete((void*)__instance);
                _NativeInstance = null;
            }
        }

        public PrjResolveBase(global::ProjLib_PrjResolve* instance, [MarshalAsAttribute(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// The pointer is nulled even when this wrapper does not own it, so IsDisposed turns true
        /// either way.
        /// </summary>
        private void ReleaseNativeInstance()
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

        [return : MarshalAsAttribute(UnmanagedType.U1)]
        public bool IsDisposed()
        {
            return _NativeInstance == null;
        }

        [return : MarshalAsAttribute(UnmanagedType.U1)]
        public override bool Equals(object obj)
        {
            // A null argument fails IsInstanceOfType and gives false; two wrappers are equal only
            // when they hold the same native address.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((PrjResolveBase)obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // The address is cut to int, so equal pointers always give equal hashes.
            return (int)(nint)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAsAttribute(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            // Release already happened, so the finalizer is skipped to avoid a second pass.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~PrjResolveBase()
        {
            Dispose(false);
        }

        /// <summary>
        /// Leaves the pointer null, so IsDisposed reports true until a subclass assigns one.
        /// </summary>
        public PrjResolveBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }

    /// <summary>
    /// Intersection Points of Projected IsoCurve and GenCurve
    /// </summary>  
    public sealed unsafe class ProjLib_PrjResolve : PrjResolveBase
    {
        /// <summary>
        /// Passes false, so this wrapper never frees the native object.
        /// </summary>
        public ProjLib_PrjResolve(global::ProjLib_PrjResolve* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        public ProjLib_PrjResolve(global::ProjLib_PrjResolve* nativeInstance, [MarshalAsAttribute(UnmanagedType.U1)] bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }

        public global::ProjLib_PrjResolve* NativeInstance
        {
            get { return (global::ProjLib_PrjResolve*)(IntPtr)_NativeInstance; }
        }

        [return : MarshalAsAttribute(UnmanagedType.U1)]
        public bool IsDone()
        {
            var __ret = Methods.ProjLib_PrjResolve_IsDone(_NativeInstance);
            // Keeps the wrapper reachable until the native call returns, so the finalizer cannot
            // free the instance mid-call.
            GC.KeepAlive(this);
            return __ret;
        }
    }
}
