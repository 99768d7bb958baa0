/*
 * Tracks a pointer to a native polynomial-grid-to-poles converter and whether this wrapper owns
 * it. The constructor sets both values. Dispose and the finalizer route through Dispose(bool) to
 * DisposeNative, which runs the native destroy and deallocate only for owned pointers and then
 * nulls the field. That null is the disposed state, and equality and hashing compare native
 * addresses.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;

    public abstract unsafe class GridPolynomialBase : IDisposable
    {
        protected global::Convert_GridPolynomialToPoles* _NativeInstance;

        /// <summary>
        /// Ownership flag: when false, disposal only forgets the pointer and leaves the native
        /// object to its creator.
        /// </summary>
        protected bool _DeleteOnFinalize;

        protected virtual unsafe void DeleteInstance()
        {
            global::Convert_GridPolynomialToPoles* __inst = this._NativeInstance;
            if (__inst != null)
            {
                // Destroy first, deallocate second, so the object is dismantled before its memory
                // is returned.
                global::Module1.Convert_GridPolynomialToPoles_Destroy(__inst);
                global::Module1.deallocate((void*)__inst);
                this._NativeInstance = null;
            }
        }

        public unsafe GridPolynomialBase(global::Convert_GridPolynomialToPoles* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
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
        /// The init value is ignored; the wrapper stays empty, with IsDisposed true, until a
        /// pointer is stored.
        /// </summary>
        public unsafe GridPolynomialBase(InitMode init)
        {
            this._NativeInstance = null;
            this._DeleteOnFinalize = true;
        }

        private unsafe void DisposeNative()
        {
            // The null check makes repeated disposal free the native object at most once.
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
            // Matches only wrappers whose native addresses are identical.
            return (((IntPtr)(this._NativeInstance)) == ((IntPtr)(((GridPolynomialBase)(obj))._NativeInstance)));
        }

        public override unsafe int GetHashCode()
        {
            // Hashes the address cast to int, so wrappers that are Equal share a hash.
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

        ~GridPolynomialBase()
        {
            // Reuses the Dispose path, so an owned pointer is released at finalization when
            // Dispose was not called.
            Dispose(false);
        }
    }
}
