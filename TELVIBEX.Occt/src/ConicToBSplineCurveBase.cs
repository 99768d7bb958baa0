/*
 * Wraps the pointer to a native conic-to-BSpline converter together with a flag saying whether
 * this object owns it. The parameterless and InitMode constructors leave the pointer null for
 * subclasses. The pointer-taking constructor adopts an existing object. Dispose and the finalizer
 * both lead to DisposeNative, which frees owned objects through DeleteInstance and then clears the
 * pointer. Equality and hashing are by native address.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;

    public abstract unsafe class ConicToBSplineCurveBase : IDisposable
    {
        /// <summary>
        /// Gives derived wrappers a constructor with no arguments by chaining to the Uninitialized
        /// path, so they start with a null pointer.
        /// </summary>
        protected ConicToBSplineCurveBase() : this(InitMode.Uninitialized) { }

        protected global::Convert_ConicToBSplineCurve* _NativeInstance;

        /// <summary>
        /// True makes disposal destroy and deallocate the native object; false leaves it for
        /// whoever created it.
        /// </summary>
        protected bool _DeleteOnFinalize;

        protected virtual unsafe void DeleteInstance()
        {
            global::Convert_ConicToBSplineCurve* __inst = this._NativeInstance;
            if (__inst != null)
            {
                // The native destroy precedes deallocate, so cleanup runs on memory that is still
                // allocated.
                global::Module1.Convert_ConicToBSplineCurve_Destroy(__inst);
                global::Module1.deallocate((void*)__inst);
                this._NativeInstance = null;
            }
        }

        public unsafe ConicToBSplineCurveBase(global::Convert_ConicToBSplineCurve* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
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
        /// The InitMode value is not read; the result is an empty wrapper that reports IsDisposed
        /// as true.
        /// </summary>
        public unsafe ConicToBSplineCurveBase(InitMode init)
        {
            this._NativeInstance = null;
            this._DeleteOnFinalize = true;
        }

        private unsafe void DisposeNative()
        {
            // The null check lets DisposeNative run any number of times while releasing the object
            // once.
            if (!ReferenceEquals(this, null) && this._NativeInstance != null)
            {
                if (this._DeleteOnFinalize)
                {
                    this.DeleteInstance();
                }
                // Nulled for owned and borrowed pointers alike, which is what IsDisposed checks
                // afterwards.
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
            // Two wrappers are equal exactly when their native addresses match.
            return (((IntPtr)(this._NativeInstance)) == ((IntPtr)(((ConicToBSplineCurveBase)(obj))._NativeInstance)));
        }

        public override unsafe int GetHashCode()
        {
            return ((int)(this._NativeInstance));
        }

        protected virtual void Dispose([MarshalAsAttribute(UnmanagedType.U1)] bool disposing)
        {
            this.DisposeNative();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~ConicToBSplineCurveBase()
        {
            // Finalization reuses the Dispose path, so owned memory is reclaimed even without an
            // explicit Dispose.
            Dispose(false);
        }
    }
}
