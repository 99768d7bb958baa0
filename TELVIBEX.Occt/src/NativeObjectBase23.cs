/*
 * Holds a native Standard_DumpValue pointer for a managed wrapper and decides whether it is
 * deleted on release. Dispose and the finalizer both lead to ReleaseInstance. ReleaseInstance
 * calls DeleteInstance only when _DeleteOnFinalize is true, then clears the pointer, so a second
 * release finds null and returns. Equality and hashing follow the native address, so two wrappers
 * over one pointer compare equal.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;

    public abstract unsafe class NativeObjectBase23
        : global::System.IDisposable
    {
        /// <summary>
        /// Null once released; IsDisposed, ReleaseInstance and DeleteInstance all test it before
        /// acting.
        /// </summary>
        protected global::Standard_DumpValue* _NativeInstance;

        /// <summary>
        /// When false the wrapper only borrows the native object, and releasing it just forgets the
        /// pointer.
        /// </summary>
        protected bool _DeleteOnFinalize;

        protected virtual void DeleteInstance()
        {
            global::Standard_DumpValue* __slot_this;
            global::Standard_DumpValue* __local_this;
            __local_this = this._NativeInstance;
            if ((__local_this != null))
            {
                __slot_this = __local_this;
                // Runs Module1.aiot on the object viewed as a TCollection_AsciiString, then passes
                // it with size 12 to Module1.delete. The field is then nulled so later calls skip
                // deletion.
                global::Module1.aiot((global::TCollection_AsciiString*)__slot_this);
                global::Module1.delete((void*)__slot_this, 12U);
                this._NativeInstance = null;
            }
        }

        public NativeObjectBase23(global::Standard_DumpValue* instance,
            [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
            : base()
        {
            // The first two assignments set defaults that the next two overwrite with the
            // arguments.
            this._NativeInstance = null;
            this._DeleteOnFinalize = true;
            this._NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }

        ~NativeObjectBase23()
        {
            this.FinalizeInstance();
        }

        private void FinalizeInstance()
        {
            this.ReleaseInstance();
        }

        private unsafe void ReleaseInstance()
        {
            if ((this == null) || (this._NativeInstance == null)) return;
            // Ownership is checked only here, so a borrowed pointer is never passed to
            // DeleteInstance.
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
            // The test uses this object's runtime type, so the result depends on which side calls.
            // A derived wrapper passed to a base-typed wrapper's Equals can match, while the
            // reverse call returns false.
            if (this.GetType().IsInstanceOfType(obj))
            {
                global::System.GC.KeepAlive(this);
                return (this._NativeInstance == ((global::TELVIBEX.Occt.NativeObjectBase23)obj)._NativeInstance);
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            // The address is cast to int, so on 64-bit pointers only the low 32 bits feed the
            // hash; equal pointers still give equal hashes.
            return (int)this._NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Both branches release the same way, so the finalizer and Dispose behave alike.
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
            // Once the instance has been released, SuppressFinalize keeps the finalizer from
            // running again for it.
            global::System.GC.SuppressFinalize(this);
            global::System.GC.KeepAlive(this);
        }

        public enum InitMode : int
        {
            Uninitialized = 0,
        }

        /// <summary>
        /// Starts with no native instance and with ownership set to true.
        /// </summary>
        public NativeObjectBase23(global::TELVIBEX.Occt.NativeObjectBase23.InitMode init)
        {
            this._NativeInstance = null;
            this._DeleteOnFinalize = true;
        }
    }
}
