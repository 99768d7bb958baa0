/*
 * Wraps a raw pointer to a native map iterator and decides, per instance, whether disposal frees
 * it. Dispose and the finalizer both go through Cleanup, which deletes the 24-byte native block
 * only when _DeleteOnFinalize is set and then nulls the pointer, so a second Dispose does nothing.
 * Equality and hashing follow the pointer address, not the contents.
 */
namespace TELVIBEX.Occt
{
    using cs = global::System;
    using cr = global::System.Runtime;
    using cri = global::System.Runtime.InteropServices;
    using ci = global::System.Runtime.CompilerServices;
    using csc = global::System.Collections.Generic;
    using scg = global::System.Collections.Generic;
    using cio = global::System.IO;
    public abstract unsafe class NativeHandle2 : global::System.IDisposable
    {
        protected global::TColStd_PackedMapOfInteger.Iterator* _NativeInstance;
        /// <summary>
        /// True when this wrapper owns the native block; subclass constructors that take a ref pass
        /// false, so borrowed memory is left alone.
        /// </summary>
        protected bool _DeleteOnFinalize;
        protected virtual void DeleteInstance()
        {
            global::TColStd_PackedMapOfInteger.Iterator* tmp1;
            tmp1 = _NativeInstance;
            if (tmp1 != null)
            {
                global::Module1.delete((void*) tmp1, 24u);
                _NativeInstance = null;
            }
        }
        public NativeHandle2(global::TColStd_PackedMapOfInteger.Iterator* instance, [cri::MarshalAs(cri::UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            this._NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }
        private void Cleanup()
        {
            if (this._NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                // Nulled even for borrowed pointers, so IsDisposed turns true after Dispose
                // whether or not memory was freed.
                this._NativeInstance = null;
            }
        }
        public bool IsDisposed()
        {
            return this == null || this._NativeInstance == null;
        }
        [return: cri::MarshalAs(cri::UnmanagedType.U1)]
        public override bool Equals(object? obj)
        {
            if (this.GetType().IsInstanceOfType(obj))
            {
                global::System.GC.KeepAlive(this);
                return this._NativeInstance == ((NativeHandle2) obj)._NativeInstance;
            }
            return false;
        }
        public override int GetHashCode()
        {
            // Derived from the pointer address, so two wrappers of one native object hash alike,
            // matching Equals.
            return (int) _NativeInstance;
        }
        protected virtual void Dispose([cri::MarshalAs(cri::UnmanagedType.U1)] bool disposing)
        {
            this.Cleanup();
        }
        public void Dispose()
        {
            this.Dispose(true);
            // Stops the finalizer from running Dispose(false) again after disposal has already
            // happened.
            global::System.GC.SuppressFinalize(this);
            global::System.GC.KeepAlive(this);
        }
        ~NativeHandle2()
        {
            this.Dispose(false);
        }
        public NativeHandle2(TELVIBEX.Occt.NativeHandle2.InitMode init)
        {
            _NativeInstance = null;
            this._DeleteOnFinalize = true;
        }
        public enum InitMode
        {
            Uninitialized = 0
        }
    }
}
