/*
 * Holds the native ProjLib pointer for the ProjLib wrapper together with an ownership flag.
 * ProjLib's ref constructor passes false and its pointer constructor passes true, so only wrappers
 * built from a pointer free the native object on release. Dispose and the finalizer share
 * ReleaseNativeInstance, which clears the pointer after its first run so later releases do
 * nothing.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;

    public abstract class ProjLibBase : IDisposable
    {
        /// <summary>
        /// Native instance pointer.
        /// </summary>
        unsafe private protected global::ProjLib* _NativeInstance;
        
        protected bool _DeleteOnFinalize;
        
        protected virtual unsafe void DeleteInstance()
        {
            global::ProjLib* tthis = this._NativeInstance;
            if ((tthis != default(global::ProjLib*)))
            {
                // Freed through Module1.ProjLib_Delete and then set to null, so a second call does
                // not free it again.
                global::Module1.ProjLib_Delete(((void*)(tthis)));
                this._NativeInstance = default(global::ProjLib*);
            }
        }
        
        /// <summary>
        /// internal, so only code in this assembly, such as ProjLib's constructors, can hand over a
        /// native pointer.
        /// </summary>
        internal unsafe ProjLibBase(global::ProjLib* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            this._NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }
        
        ~ProjLibBase()
        {
            // Runs only when Dispose was skipped, because Dispose suppresses finalization.
            this.Dispose(false);
        }
        
        private unsafe void ReleaseNativeInstance()
        {
            if (((this != null) 
                        && (this._NativeInstance != default(global::ProjLib*))))
            {
                if (this._DeleteOnFinalize)
                {
                    this.DeleteInstance();
                }
                this._NativeInstance = default(global::ProjLib*);
            }
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            return ((this == null) 
                        || (this._NativeInstance == default(global::ProjLib*)));
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            if (this.GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                // Equal when both wrap the same address; obj must have this object's runtime type
                // or one derived from it.
                return ((nint)this._NativeInstance == (nint)((ProjLibBase) (obj))._NativeInstance);
            }
            else
            {
                return false;
            }
        }
        
        public override unsafe int GetHashCode()
        {
            // Low 32 bits of the address, matching the address test in Equals.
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
                    GC.SuppressFinalize(this);
                    GC.KeepAlive(this);
        }
        
        public unsafe ProjLibBase(InitMode init)
        {
            // Starts empty but marked as owner, so a pointer stored later is freed on release.
            this._NativeInstance = default(global::ProjLib*);
            this._DeleteOnFinalize = true;
        }
        
        public enum InitMode
        {
            Uninitialized = 0,
        }
    }
}
