/*
 * Base for managed wrappers around a native sequence iterator: one pointer plus a flag, set at
 * construction, that says whether this wrapper owns it. Dispose and the finalizer both lead to
 * ReleaseNativeInstance, which frees the iterator through DeleteInstance only when the flag is set
 * and then clears the pointer, so later calls find null and do nothing. Equality and hashing use
 * the pointer value, not the iterator's position.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Basic class for explore NCollection_BaseSequence collections.
    /// </summary>
    public abstract class NativeIteratorBase8 : IDisposable
    {
        /// <summary>
        /// Native instance pointer.
        /// </summary>
        unsafe protected NativeSequence5.Iterator* _NativeInstance;
        
        /// <summary>
        /// True when this wrapper owns the iterator; a wrapper without ownership only forgets the
        /// address on release and never frees it.
        /// </summary>
        protected bool _DeleteOnFinalize;
        
        protected virtual unsafe void DeleteInstance()
        {
            NativeSequence5.Iterator* tthis = this._NativeInstance;
            if ((tthis != default(global::TELVIBEX.Occt.NativeSequence5.Iterator*)))
            {
                global::Module1.delete(((void*)(tthis)), 8);
                // Clearing the pointer after the delete keeps a repeat call from freeing the same
                // block again.
                this._NativeInstance = default(global::TELVIBEX.Occt.NativeSequence5.Iterator*);
            }
        }
        
        public unsafe NativeIteratorBase8(NativeSequence5.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            this._NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }
        
        ~NativeIteratorBase8()
        {
            this.Dispose(false);
        }
        
        private unsafe void ReleaseNativeInstance()
        {
            if (((this != null) 
                        && (this._NativeInstance != default(NativeSequence5.Iterator*))))
            {
                if (this._DeleteOnFinalize)
                {
                    this.DeleteInstance();
                }
                this._NativeInstance = default(NativeSequence5.Iterator*);
            }
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            // A null pointer counts as disposed, whether it was released or never set, as with
            // InitMode.Uninitialized.
            return ((this == null) 
                        || (this._NativeInstance == default(NativeSequence5.Iterator*)));
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            // obj must have this object's runtime type or one derived from it; two wrappers over
            // the same iterator address are equal even when only one of them owns it.
            if (this.GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return ((nint)this._NativeInstance == (nint)((NativeIteratorBase8) (obj))._NativeInstance);
            }
            else
            {
                return false;
            }
        }
        
        public override unsafe int GetHashCode()
        {
            // Uses the low 32 bits of the address, so wrappers that Equals finds equal also share
            // a hash.
            return ((int)(this._NativeInstance));
        }
        
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            this.ReleaseNativeInstance();
        }
        
        /// <summary>
        /// Releases the unmanaged resources associated with this object.
        /// </summary>
        public void Dispose()
        {
                    this.Dispose(true);
                    // Dispose has already freed or dropped the native iterator, so the finalizer
                    // has nothing left to do.
                    GC.SuppressFinalize(this);
                    GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Starts with no iterator but marked as owner, so a pointer stored in _NativeInstance
        /// later is deleted on release.
        /// </summary>
        public unsafe NativeIteratorBase8(InitMode init)
        {
            this._NativeInstance = default(NativeSequence5.Iterator*);
            this._DeleteOnFinalize = true;
        }
        
        public enum InitMode
        {
            Uninitialized = 0,
        }
    }
}
