/*
 * Wraps a pointer to a native BRepLProp_CLProps in a disposable handle with an ownership flag.
 * Dispose() or the finalizer leads through ReleaseNativeInstance, which calls DeleteInstance only
 * for owned objects and then clears the pointer. Its DeleteInstance hands the object's address to
 * two native calls in turn.
 */
using System;

#pragma warning disable CS0419

using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract class CLPropsHandle : System.IDisposable
    {
        protected unsafe global::BRepLProp_CLProps* _NativeInstance;
        protected bool _DeleteOnFinalize;
        protected virtual unsafe void DeleteInstance()
        {
            global::BRepAdaptor_Curve* curve;
            var native = _NativeInstance;
            if (native != null)
            {
                // The address is viewed as a BRepAdaptor_Curve and given to Module1.qig before
                // Module1.aiop receives the whole object, so the curve-typed call always runs
                // first on the untouched object.
                curve = (global::BRepAdaptor_Curve*) native;
                Module1.qig(curve);
                Module1.aiop((void*) native);
                _NativeInstance = null;
            }
        }

        public unsafe CLPropsHandle(global::BRepLProp_CLProps* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public unsafe CLPropsHandle(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        private unsafe void ReleaseNativeInstance()
        {
            // Skips handles that were already released or never initialized, so repeated Dispose
            // calls do nothing.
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
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                var other = (CLPropsHandle)obj;
                return _NativeInstance == other._NativeInstance;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// The hash comes from the native address, which matches Equals comparing addresses.
        /// </summary>
        public override unsafe int GetHashCode() => (int) _NativeInstance;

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
            // Suppresses the finalizer once released. KeepAlive holds the wrapper until
            // Dispose(true) has returned.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~CLPropsHandle()
        {
            Dispose(false);
        }
    }
}
