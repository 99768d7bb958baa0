/*
 * Pairs an abstract base that holds a native Standard_CStringHasher pointer with a sealed wrapper
 * that exposes that pointer. The base keeps the pointer and an ownership flag, releases the native
 * object on Dispose or finalization only when the flag is set, and clears the pointer either way.
 * Equality and hashing go by the pointer. The sealed wrapper always passes false for the flag, so
 * disposing it only detaches it from the native object.
 */
using System;
using System.Runtime.InteropServices;
using static global::Module1;

namespace TELVIBEX.Occt
{
    public abstract class NativeStringHasherBase : IDisposable
    {
        public enum InitMode
        {
            Uninitialized = 0,
        }
        
        protected unsafe global::Standard_CStringHasher* _NativeInstance;
        protected bool _DeleteOnFinalize;
        
        /// <summary>
        /// Releases the native object with delete, then nulls the field so a repeated call does
        /// nothing.
        /// </summary>
        protected virtual unsafe void DeleteInstance()
        {
            
            global::Standard_CStringHasher* __native = _NativeInstance;
            if(__native != null) {
                delete((void*)__native, 1u);
                _NativeInstance = null;
            }
        }
        
        public unsafe NativeStringHasherBase(global::Standard_CStringHasher* instance, 
            [MarshalAs (UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }
        
        unsafe void DisposeNative()
        {
            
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
            // obj must be of this object's runtime type or a subtype of it. A null obj fails that
            // test and gives false; otherwise the two wrappers are equal only when they hold the
            // same native pointer.
            if (this.GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeStringHasherBase)obj)._NativeInstance;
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
            // Dispose(true) does the release first, and SuppressFinalize then stops the finalizer
            // from running later for this wrapper.
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~NativeStringHasherBase()
        {
            Dispose(false);
        }

        
        public unsafe NativeStringHasherBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
    }
    
    public sealed class Standard_CStringHasher : NativeStringHasherBase
    {
        public unsafe Standard_CStringHasher(global::Standard_CStringHasher* nativeInstance) : base(nativeInstance, false)
        {
        }
        
        public new unsafe global::Standard_CStringHasher* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }
    }
}
