/*
 * Holds a native Standard_UUID pointer for a managed wrapper and decides whether it is deleted on
 * release. Dispose and the finalizer both call ReleaseInstance. ReleaseInstance deletes only when
 * _DeleteOnFinalize is true and then clears the pointer, so later releases return early. Equals
 * and GetHashCode compare the native address, so two wrappers of the same UUID object are equal.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;

    public abstract unsafe class NativeUuidBase
        : global::System.IDisposable
    {
        /// <summary>
        /// Null after release; each release path checks it before use.
        /// </summary>
        protected global::Standard_UUID* _NativeInstance;

        /// <summary>
        /// False marks a borrowed UUID that is left alone on release.
        /// </summary>
        protected bool _DeleteOnFinalize;

        protected virtual void DeleteInstance()
        {
            global::Standard_UUID* __local_this;
            __local_this = this._NativeInstance;
            if ((__local_this != null))
            {
                // Frees the native object through Module1.delete with size 16; Standard_UUID's
                // properties read within its first 8 bytes.
                global::Module1.delete((void*)__local_this, 16U);
                this._NativeInstance = null;
            }
        }

        public NativeUuidBase(global::Standard_UUID* instance,
            [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
            : base()
        {
            // The defaults set here are replaced by the arguments on the next two lines.
            this._NativeInstance = null;
            this._DeleteOnFinalize = true;
            this._NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }

        ~NativeUuidBase()
        {
            this.FinalizeInstance();
        }

        private void FinalizeInstance()
        {
            this.ReleaseInstance();
        }

        private unsafe void ReleaseInstance()
        {
            // Returns early on a null pointer, so two Dispose calls delete at most once.
            if ((this == null) || (this._NativeInstance == null)) return;
            if ((this._DeleteOnFinalize == true))
            {
                this.DeleteInstance();
            }
            this._NativeInstance = null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDisposed()
        {
            bool ret = ((this == null) || (this._NativeInstance == null));
            return ret;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            // The runtime-type test makes any non-wrapper argument, or null, compare false.
            if (this.GetType().IsInstanceOfType(obj))
            {
                global::System.GC.KeepAlive(this);
                return (this._NativeInstance == ((global::TELVIBEX.Occt.NativeUuidBase)obj)._NativeInstance);
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            // Only the low 32 bits of the address feed the hash, which stays consistent with
            // Equals.
            return (int)this._NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // The disposing flag does not choose a different path; both branches release
            // identically.
            if (disposing)
            {
                this.ReleaseInstance();
            }
            else
            {
                this.ReleaseInstance();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            // Finalization is suppressed once Dispose has released the instance.
            global::System.GC.SuppressFinalize(this);
            global::System.GC.KeepAlive(this);
        }

        public enum InitMode : int
        {
            Uninitialized = 0,
        }

        /// <summary>
        /// Leaves no native instance, with ownership defaulted to true.
        /// </summary>
        public NativeUuidBase(global::TELVIBEX.Occt.NativeUuidBase.InitMode init)
        {
            this._NativeInstance = null;
            this._DeleteOnFinalize = true;
        }
    }
}
