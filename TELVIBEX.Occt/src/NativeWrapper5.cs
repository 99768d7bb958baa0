/*
 * Holds a pointer to a native TopExp object for a managed wrapper and decides whether releasing
 * the wrapper frees it. Both Dispose and the finalizer go through Dispose(bool) into
 * ReleaseNativeInstance, which calls DeleteInstance only when _DeleteOnFinalize is set and then
 * clears the pointer, so a later Dispose or finalizer run finds null and does nothing. Equality
 * and hashing use the pointer address, so two wrappers over one native object compare equal.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;

    public abstract class NativeWrapper5 : System.IDisposable
    {
        private protected unsafe global::TopExp* _NativeInstance;
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Used by the Dispose method to dispose native resources.
        /// </summary>
        protected virtual unsafe void DeleteInstance()
        {
            global::TopExp* impl;
            var tmp_value = this._NativeInstance;
            if ((tmp_value != ((global::TopExp*)0)))
            {
                impl = ((global::TopExp*)(tmp_value));

                global::Module1.aiop((void*)impl);

                this._NativeInstance = ((global::TopExp*)(0));
            }
        }

        public enum InitMode
        {
            Uninitialized = 0x0,
        }

        internal unsafe NativeWrapper5(global::TopExp* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            this._NativeInstance = ((global::TopExp*)(0));
            this._DeleteOnFinalize = true;
            this._NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Leaves the pointer null, so IsDisposed reports true until a subclass stores a pointer.
        /// </summary>
        public unsafe NativeWrapper5(NativeWrapper5.InitMode init)
        {
            this._NativeInstance = ((global::TopExp*)(0));
            this._DeleteOnFinalize = true;
        }


        private unsafe void ReleaseNativeInstance()
        {
            byte tmp_var;
            if ((this != null) && (this._NativeInstance != null))
            {
                tmp_var = ((byte)(0));
            }
            else
            {
                tmp_var = ((byte)(1));
            }

            if (tmp_var == ((byte)(0)))
            {
                if (this._DeleteOnFinalize)
                {
                    this.DeleteInstance();
                }

                // Cleared even when not deleted, so a wrapper that only borrowed the pointer also
                // reads as disposed afterwards.
                this._NativeInstance = ((global::TopExp*)(0));
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            byte tmp_var;
            if ((this != null) && (this._NativeInstance != null))
            {
                tmp_var = ((byte)(0));
            }
            else
            {
                tmp_var = ((byte)(1));
            }

            return (tmp_var != ((byte)(0)));
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            //This generated Equals comparison compares references of the encapsulated native object during the comparison.
            if (base.GetType().IsInstanceOfType(obj))
            {
                System.GC.KeepAlive(this);
                // Different pointers mean unequal even when the native objects hold the same data;
                // a null obj or one not of this runtime type gives false.
                return (((global::TopExp*)(this._NativeInstance)) == ((global::TopExp*)(((NativeWrapper5)(obj))._NativeInstance)));
            }

            return false;
        }

        public override unsafe int GetHashCode()
        {
            // In a 64-bit process the cast keeps only the low 32 bits of the address; a null
            // pointer hashes to 0.
            return ((int)(this._NativeInstance));
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            this.ReleaseNativeInstance();
        }

        public void Dispose()
        {
            this.Dispose(true);
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }

        ~NativeWrapper5()
        {
            this.Dispose(false);
        }
    }
}
