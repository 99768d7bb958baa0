/*
 * Wraps native Standard_ErrorHandler objects and the native Standard_ErrorHandler.Callback type.
 * NativeErrorHandlerBase and NativeCallbackBase follow one pattern: a pointer plus an ownership
 * flag, Dispose and the finalizer both ending in DisposeNative, which deletes only when the flag
 * is set and then clears the pointer, and equality and hashing by pointer. The sealed
 * Standard_ErrorHandler does not own its pointer and forwards Destroy and Unlink to native
 * functions. IsInTryBlock is a static query that needs no instance.
 */
using System;
using System.Runtime.InteropServices;
using static global::Module1;

namespace TELVIBEX.Occt
{
    public abstract class NativeErrorHandlerBase : IDisposable
    {
        public enum InitMode
        {
            Uninitialized = 0,
        }
        
        protected unsafe global::Standard_ErrorHandler* _NativeInstance;
        protected bool _DeleteOnFinalize;
        
        protected virtual unsafe void DeleteInstance()
        {
            
            global::Standard_ErrorHandler* __native = _NativeInstance;
            if(__native != null) {
                // Releases the handler through the native deleting destructor, then nulls the
                // field so a repeated call does nothing.
                Standard_ErrorHandler_deleting_destructor(__native, 1u);
                _NativeInstance = null;
            }
        }
        
        /// <summary>
        /// Fields are first reset to their defaults and then overwritten with the arguments, so the
        /// result is exactly the given pointer and flag.
        /// </summary>
        public unsafe NativeErrorHandlerBase(global::Standard_ErrorHandler* instance, 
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
            if (this.GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeErrorHandlerBase)obj)._NativeInstance;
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
            // Dispose(true) ends in DisposeNative. SuppressFinalize then keeps the finalizer from
            // running Dispose(false) later, and KeepAlive holds the wrapper reachable until both
            // steps are done.
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~NativeErrorHandlerBase()
        {
            // The finalizer takes the same path with disposing set to false. The base ignores that
            // flag, so an owning wrapper still releases its native object here.
            Dispose(false);
        }

        
        public unsafe NativeErrorHandlerBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
    }
    
    public sealed partial class Standard_ErrorHandler : NativeErrorHandlerBase
    {
        /// <summary>
        /// The constructor passes false, so DisposeNative skips DeleteInstance for this wrapper and
        /// Dispose only clears the pointer.
        /// </summary>
        public unsafe Standard_ErrorHandler(global::Standard_ErrorHandler* nativeInstance) : base(nativeInstance, false)
        {
        }
        
        public new unsafe global::Standard_ErrorHandler* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }
        
        
        public unsafe void Destroy()
        {
            
            // Destroy and Unlink act on the native handler only. Neither changes _NativeInstance,
            // so IsDisposed still reports false afterwards.
            Standard_ErrorHandler_Destroy(_NativeInstance);
            GC.KeepAlive(this);
        }
        
        
        public unsafe void Unlink()
        {
            
            Standard_ErrorHandler_Unlink(_NativeInstance);
            GC.KeepAlive(this);
        }
        
        
        [return: MarshalAs (UnmanagedType.U1)]
        public static bool IsInTryBlock()
        {
            
            // Calls the native query with no pointer, so it works without any handler wrapper.
            bool __ret = Standard_ErrorHandler_IsInTryBlock();
            return __ret;
        }
    }
    
    public abstract partial class NativeCallbackBase : IDisposable
    {
        /// <summary>
        /// Pointer to the native callback; it is null after DisposeNative or when null was given.
        /// </summary>
        protected unsafe global::Standard_ErrorHandler.Callback* _NativeInstance;
        protected bool _DeleteOnFinalize;
        
        public unsafe NativeCallbackBase(global::Standard_ErrorHandler.Callback* instance, 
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
            if (this.GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeCallbackBase)obj)._NativeInstance;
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

        ~NativeCallbackBase()
        {
            Dispose(false);
        }
        
        protected enum InitMode
        {
            Uninitialized = 0,
        }
    }
}
