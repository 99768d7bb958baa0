/*
 * Base for managed wrappers around a native sequence: one pointer plus a flag that says whether
 * this wrapper owns it. Both Dispose and the finalizer end in ReleaseNativeInstance, which calls
 * DeleteInstance only for owners and then sets the pointer to null; wrappers without ownership
 * just drop the address. Equals and GetHashCode work on the address itself, so two wrappers over
 * one sequence are equal.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;
    
    
    public abstract partial class NativeObjectBase10 : IDisposable
    {
        /// <summary>
        /// Native instance pointer.
        /// </summary>
        unsafe protected NativeSequence5* _NativeInstance;

        /// <summary>
        /// Frees the native block and clears the pointer, so a repeat call finds null and does nothing.
        /// </summary>
        protected virtual unsafe void DeleteInstance()
        {
            var __ptr = _NativeInstance;
            if (__ptr != null)
            {
                global::Module1.delete(__ptr);
                _NativeInstance = null;
            }
        }
        
        /// <summary>
        /// Set by the constructor; for example ProjLib_SequenceOfHSequenceOfPnt passes false when
        /// built from a ref, because the caller owns that storage, and true when built from a
        /// pointer.
        /// </summary>
        protected bool _DeleteOnFinalize;
        
        public unsafe NativeObjectBase10(NativeSequence5* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            this._NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }
        
        ~NativeObjectBase10()
        {
            // Runs only if Dispose was never called, because Dispose suppresses finalization.
            this.Dispose(false);
        }
        
        private unsafe void ReleaseNativeInstance()
        {
            if (((this != null) 
                        && (this._NativeInstance != default(global::TELVIBEX.Occt.NativeSequence5*))))
            {
                if (this._DeleteOnFinalize)
                {
                    this.DeleteInstance();
                }
                // Also cleared for wrappers without ownership, so IsDisposed reports true
                // afterwards even though nothing was freed.
                this._NativeInstance = default(global::TELVIBEX.Occt.NativeSequence5*);
            }
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            return ((this == null) 
                        || (this._NativeInstance == default(global::TELVIBEX.Occt.NativeSequence5*)));
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            // obj must have this object's runtime type or one derived from it; ownership plays no
            // part in the comparison.
            if (this.GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return ((nint)this._NativeInstance == (nint)((NativeObjectBase10) (obj))._NativeInstance);
            }
            else
            {
                return false;
            }
        }
        
        public override unsafe int GetHashCode()
        {
            // Low 32 bits of the address, consistent with the address comparison in Equals.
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
        
        /// <summary>
        /// Creates an owner with no sequence yet; a pointer stored later will be deleted on
        /// release.
        /// </summary>
        public unsafe NativeObjectBase10(InitMode init)
        {
            this._NativeInstance = default(global::TELVIBEX.Occt.NativeSequence5*);
            this._DeleteOnFinalize = true;
        }
        
        public enum InitMode
        {
            Uninitialized = 0,
        }
    }
}
