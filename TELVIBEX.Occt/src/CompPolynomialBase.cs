/*
 * Manages the lifetime of a pointer to a native polynomial-to-poles converter. The constructor
 * records the pointer and whether this wrapper owns it. Dispose and the finalizer funnel into
 * DisposeNative, which destroys and deallocates only owned objects and then forgets the pointer. A
 * null pointer is the disposed state, and Equals and GetHashCode work from the address.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;

    public abstract unsafe class CompPolynomialBase : IDisposable
    {
        protected global::Convert_CompPolynomialToPoles* _NativeInstance;

        /// <summary>
        /// Ownership flag: true frees the native object on disposal, false only drops the
        /// reference.
        /// </summary>
        protected bool _DeleteOnFinalize;

        protected virtual unsafe void DeleteInstance()
        {
            global::Convert_CompPolynomialToPoles* __inst = this._NativeInstance;
            if (__inst != null)
            {
                // Destroy before deallocate, so the object's own teardown runs while its storage
                // is still valid.
                global::Module1.Convert_CompPolynomialToPoles_Destroy(__inst);
                global::Module1.deallocate((void*)__inst);
                this._NativeInstance = null;
            }
        }

        public unsafe CompPolynomialBase(global::Convert_CompPolynomialToPoles* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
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
        /// The argument is unused; this leaves an empty wrapper whose native calls have no object
        /// until a subclass sets one.
        /// </summary>
        public unsafe CompPolynomialBase(InitMode init)
        {
            this._NativeInstance = null;
            this._DeleteOnFinalize = true;
        }

        private unsafe void DisposeNative()
        {
            // Guarding on a non-null pointer makes Dispose followed by the finalizer, or two
            // Dispose calls, free the object at most once.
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
            if (!(this.GetType().IsInstanceOfType(obj)))
            {
                return false;
            }
            GC.KeepAlive(this);
            // Equal when both wrappers point at the same native object, regardless of which one
            // owns it.
            return (((IntPtr)(this._NativeInstance)) == ((IntPtr)(((CompPolynomialBase)(obj))._NativeInstance)));
        }

        public override unsafe int GetHashCode()
        {
            // The pointer value cast to int, so wrappers that are Equal also hash alike.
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

        ~CompPolynomialBase()
        {
            // Uses the same release path as Dispose, so an owned native object left undisposed is
            // still freed at finalization.
            Dispose(false);
        }
    }
}
