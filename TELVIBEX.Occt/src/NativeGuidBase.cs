/*
 * Holds a pointer to a native Standard_GUID object and controls when that object is released. A
 * constructor records the pointer and a flag saying whether this wrapper may delete it. Dispose
 * and the finalizer both go through Dispose(bool) to DisposeNative, which calls DeleteInstance
 * only when the flag is set and clears the pointer either way. Equality and hashing both use the
 * pointer, so two wrappers over the same native object compare equal.
 */
using System;
using System.Runtime.InteropServices;
using static global::Module1;

namespace TELVIBEX.Occt
{
    public abstract class NativeGuidBase : IDisposable
    {
        public enum InitMode
        {
            Uninitialized = 0,
        }
        
        protected unsafe global::Standard_GUID* _NativeInstance;
        protected bool _DeleteOnFinalize;
        
        /// <summary>
        /// Frees the native GUID through Standard_GUID_delete and then nulls the field, so a second
        /// call finds null and does nothing.
        /// </summary>
        protected virtual unsafe void DeleteInstance()
        {
            
            global::Standard_GUID* __native = _NativeInstance;
            if(__native != null) {
                global::Standard_GUID* __to_delete0 = __native;
                Standard_GUID_delete((void*)__to_delete0);
                _NativeInstance = null;
            }
        }
        
        public unsafe NativeGuidBase(global::Standard_GUID* instance, 
            [MarshalAs (UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }
        
        unsafe void DisposeNative()
        {
            
            // The pointer is cleared even when the flag is false, so a non-owning wrapper reads as
            // disposed afterwards without touching the native object.
            if(this != null && _NativeInstance != null)
            {
                if(_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
            _NativeInstance = null;
        }}
        
        [return: MarshalAs (UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            
            return this == null || _NativeInstance == null;
        }
        
        [return: MarshalAs (UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            if (this.GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeGuidBase)obj)._NativeInstance;
            }
            else
            {
                return false;
            }
        }
        
        public override unsafe int GetHashCode()
        {
            return (int)_NativeInstance;
        }
        
        protected virtual void Dispose([MarshalAs (UnmanagedType.U1)] bool disposing)
        {
            DisposeNative();
        }
        
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~NativeGuidBase()
        {
            Dispose(false);
        }

        
        /// <summary>
        /// Leaves the pointer null, so IsDisposed reports true until a derived class stores an
        /// instance.
        /// </summary>
        public unsafe NativeGuidBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
    }
}
