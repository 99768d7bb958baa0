/*
 * Holds a pointer to a native 2d Bezier-to-BSpline converter and decides whether this managed
 * object frees it. The constructor stores the pointer and an ownership flag. Dispose and the
 * finalizer both go through Dispose(bool) into DisposeNative, which calls DeleteInstance only for
 * owned pointers and then clears the field. Equals and GetHashCode work from the pointer's
 * address.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;

    public abstract unsafe class CompBezierCurves2dBase : IDisposable
    {
        protected global::Convert_CompBezierCurves2dToBSplineCurve2d* _NativeInstance;

        /// <summary>
        /// True when this wrapper owns the native object; when false, disposal only forgets the
        /// pointer.
        /// </summary>
        protected bool _DeleteOnFinalize;

        protected virtual unsafe void DeleteInstance()
        {
            global::Convert_CompBezierCurves2dToBSplineCurve2d* __inst = this._NativeInstance;
            if (__inst != null)
            {
                // Destroy runs before deallocate, so the native object is torn down while its
                // memory is still allocated.
                global::Module1.Convert_CompBezierCurves2dToBSplineCurve2d_Destroy(__inst);
                global::Module1.deallocate((void*)__inst);
                this._NativeInstance = null;
            }
        }

        public unsafe CompBezierCurves2dBase(global::Convert_CompBezierCurves2dToBSplineCurve2d* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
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
        /// The init argument is never read; the wrapper starts with a null pointer and IsDisposed
        /// returns true until a subclass assigns one.
        /// </summary>
        public unsafe CompBezierCurves2dBase(InitMode init)
        {
            this._NativeInstance = null;
            this._DeleteOnFinalize = true;
        }

        private unsafe void DisposeNative()
        {
            // A second Dispose, or the finalizer after one, finds the pointer null and does
            // nothing.
            if (!ReferenceEquals(this, null) && this._NativeInstance != null)
            {
                if (this._DeleteOnFinalize)
                {
                    this.DeleteInstance();
                }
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
            // The test passes for this exact type or a subclass, so a base-typed instance can
            // accept a derived one while the reverse call rejects it.
            if (!(this.GetType().IsInstanceOfType(obj)))
            {
                return false;
            }
            GC.KeepAlive(this);
            // Wrappers are equal when they hold the same native address, for example an owning and
            // a borrowing wrapper over one object.
            return (((IntPtr)(this._NativeInstance)) == ((IntPtr)(((CompBezierCurves2dBase)(obj))._NativeInstance)));
        }

        public override unsafe int GetHashCode()
        {
            return ((int)(this._NativeInstance));
        }

        ~CompBezierCurves2dBase()
        {
            // Dispose(false) takes the same path as Dispose(true), so an owned pointer is still
            // freed when Dispose was never called.
            Dispose(false);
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
    }
}
