/*
 * Holds the native Geom2dAPI_ProjectPointOnCurve pointer behind the managed
 * Geom2dAPI_ProjectPointOnCurve wrapper, whose queries pass _NativeInstance to Module1 functions.
 * Dispose and the finalizer both go through Dispose(bool) to ReleaseNativeInstance. That method
 * frees the native object only for owning handles and then clears the pointer, which makes later
 * disposal a no-op and IsDisposed true. Equality compares pointers.
 */
namespace TELVIBEX.Occt
{
    public abstract unsafe class ProjectPointOnCurveHandle : global::System.IDisposable
    {
        /// <summary>
        /// private protected: only derived classes in the same assembly can reach the raw pointer.
        /// </summary>
        private protected global::Geom2dAPI_ProjectPointOnCurve* _NativeInstance;
        protected bool _DeleteOnFinalize;

        protected virtual void DeleteInstance()
        {
            var inst = _NativeInstance;
            if (inst != null)
            {
                // Frees through Module1.joi with a fixed constant; the null check and the reset
                // keep a repeated call harmless.
                Module1.joi(inst, 1u);
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// Internal, so only code in this assembly can wrap an existing native pointer;
        /// deleteOnFinalize chooses between owning and borrowing.
        /// </summary>
        internal ProjectPointOnCurveHandle(global::Geom2dAPI_ProjectPointOnCurve* instance, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Empty handle: null pointer with ownership on, and the init argument unused.
        /// </summary>
        public ProjectPointOnCurveHandle(ProjectPointOnCurveHandle.InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~ProjectPointOnCurveHandle()
        {
            Dispose(false);
        }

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

        [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public bool IsDisposed()
        {
            return _NativeInstance == null;
        }

        [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public override bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                System.GC.KeepAlive(this);
                // The type test above rejects null and unrelated objects, so this cast cannot
                // throw.
                return _NativeInstance == ((ProjectPointOnCurveHandle)obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return (int)_NativeInstance;
        }

        protected virtual void Dispose([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
            // Keeps this object reachable until Dispose returns, so the finalizer cannot overlap
            // the release.
            System.GC.KeepAlive(this);
        }

        public enum InitMode : int
        {
            Uninitialized = 0,
        }
    }
}
