/*
 * Manages a native BSplCLib_EvaluatorFunction pointer through a managed wrapper with an ownership
 * flag. Dispose and the finalizer both lead to ReleaseNativeInstance, which runs DeleteInstance
 * only for owned pointers and then nulls the field, making repeated release harmless. Equality and
 * hashing compare the wrapped pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    #pragma warning disable 1591

    public abstract partial class NativeEvaluatorBase : IDisposable
    {
        protected unsafe global::BSplCLib_EvaluatorFunction* _NativeInstance;

        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Pass true for deleteOnFinalize only when this wrapper is the sole owner, since release
        /// will then delete the native object.
        /// </summary>
        public unsafe NativeEvaluatorBase(global::BSplCLib_EvaluatorFunction* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            this._NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Produces an owned wrapper with a null pointer, which IsDisposed treats as released until
        /// a pointer is set.
        /// </summary>
        public NativeEvaluatorBase(InitMode init)
        {
            this._DeleteOnFinalize = true;
        }

        ~NativeEvaluatorBase()
        {
            Dispose(false);
        }

        /// <summary>
        /// The IsDisposed check makes a second call a no-op. The pointer is nulled even when it is
        /// not owned, so a borrowed pointer is simply dropped.
        /// </summary>
        private unsafe void ReleaseNativeInstance()
        {
            if (!IsDisposed())
            {
                if (this._DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                this._NativeInstance = null;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            return this != null && this._NativeInstance != (void*)0 ? false : true;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            // Objects of other types return false without comparing pointers.
            if (this.GetType().IsInstanceOfType(obj))
            {
                System.GC.KeepAlive(this);
                return this._NativeInstance == ((NativeEvaluatorBase)obj)._NativeInstance;
            }
            else
            {
                return false;
            }
        }

        public override unsafe int GetHashCode()
        {
            // Truncates the address to int, so equal wrappers share a hash but unequal ones may
            // too.
            return (int)this._NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            // Keeps this reachable until the suppression call has finished.
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }

        public enum InitMode
        {
            Uninitialized
        }
    }
    #pragma warning restore 1591
}
