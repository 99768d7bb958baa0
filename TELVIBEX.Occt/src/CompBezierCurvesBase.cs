/*
 * Owns or borrows a pointer to a native 3d Bezier-to-BSpline converter and ties its release to
 * this object. Both Dispose and the finalizer reach DisposeNative, which runs DeleteInstance
 * (native destroy, then deallocate) only when the ownership flag is set. It then nulls the
 * pointer, and IsDisposed reports that null. Equality and hashing work from the native address.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;

    public abstract unsafe class CompBezierCurvesBase : IDisposable
    {
        protected global::Convert_CompBezierCurvesToBSplineCurve* _NativeInstance;

        /// <summary>
        /// Set from the constructor argument: true means disposal destroys and frees the native
        /// object, false means it is left to its creator.
        /// </summary>
        protected bool _DeleteOnFinalize;

        protected virtual unsafe void DeleteInstance()
        {
            global::Convert_CompBezierCurvesToBSplineCurve* __inst = this._NativeInstance;
            if (__inst != null)
            {
                // The native destroy comes first and the raw memory release second; reversing them
                // would tear down freed memory.
                global::Module1.Convert_CompBezierCurvesToBSplineCurve_Destroy(__inst);
                global::Module1.deallocate((void*)__inst);
                this._NativeInstance = null;
            }
        }

        public unsafe CompBezierCurvesBase(global::Convert_CompBezierCurvesToBSplineCurve* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            this._NativeInstance = null;
            this._DeleteOnFinalize = true;
            this._NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }

        /// <summary>
        /// The init value is ignored. The pointer stays null, so IsDisposed is true until a
        /// subclass stores a real instance.
        /// </summary>
        public unsafe CompBezierCurvesBase(InitMode init)
        {
            this._NativeInstance = null;
            this._DeleteOnFinalize = true;
        }

        private unsafe void DisposeNative()
        {
            // Repeated disposal is harmless: after the first pass the pointer is null and the body
            // is skipped.
            if (!ReferenceEquals(this, null) && this._NativeInstance != null)
            {
                if (this._DeleteOnFinalize)
                {
                    this.DeleteInstance();
                }
                // Cleared even for borrowed pointers, so IsDisposed becomes true whether or not
                // anything was freed.
                this._NativeInstance = null;
            }
        }

        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            return ReferenceEquals(this, null) || this._NativeInstance == null;
        }

        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            if (!(this.GetType().IsInstanceOfType(obj)))
            {
                return false;
            }
            GC.KeepAlive(this);
            // Compares native addresses only, so two distinct wrappers over the same object are
            // equal.
            return (((IntPtr)(this._NativeInstance)) == ((IntPtr)(((CompBezierCurvesBase)(obj))._NativeInstance)));
        }

        public override unsafe int GetHashCode()
        {
            return ((int)(this._NativeInstance));
        }

        ~CompBezierCurvesBase()
        {
            Dispose(false);
        }

        protected virtual void Dispose([MarshalAsAttribute(UnmanagedType.U1)] bool disposing)
        {
            this.DisposeNative();
        }

        public void Dispose()
        {
            Dispose(true);
            // After an explicit dispose the finalizer has nothing left to release, so it is
            // suppressed.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
