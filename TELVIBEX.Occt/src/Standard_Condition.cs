/*
 * Wraps a native Standard_Condition and forwards its Set, Reset, Wait and Check calls to native
 * functions. NativeConditionBase holds the pointer and an ownership flag and, when the flag is
 * set, destroys the native object on Dispose or finalization. The sealed Standard_Condition passes
 * false, so its Dispose only clears the pointer. Each instance method passes the stored pointer to
 * the matching native function and then calls GC.KeepAlive, so the wrapper cannot be finalized
 * while the native call is still using the pointer.
 */
using System;
using System.Runtime.InteropServices;
using static global::Module1;

namespace TELVIBEX.Occt
{
    public abstract class NativeConditionBase : IDisposable
    {
        public enum InitMode
        {
            Uninitialized = 0,
        }
        
        protected unsafe global::Standard_Condition* _NativeInstance;
        protected bool _DeleteOnFinalize;
        
        protected virtual unsafe void DeleteInstance()
        {
            
            global::Standard_Condition* __native = _NativeInstance;
            if(__native != null) {
                global::Standard_Condition* __to_delete0 = __native;
                // The native destructor runs first and the memory is freed after it. Reversing the
                // two would run the destructor on memory that has already been released.
                Standard_Condition_destructor(__to_delete0);delete((void*)__native, 4u);
                _NativeInstance = null;
            }
        }
        
        public unsafe NativeConditionBase(global::Standard_Condition* instance, 
            [MarshalAs (UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }
        
        unsafe void DisposeNative()
        {
            
            // The pointer is cleared whether or not DeleteInstance ran, so IsDisposed reports true
            // after any Dispose.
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
                return _NativeInstance == ((NativeConditionBase)obj)._NativeInstance;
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

        ~NativeConditionBase()
        {
            Dispose(false);
        }

        
        public unsafe NativeConditionBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
    }
    
    public sealed class Standard_Condition : NativeConditionBase
    {
        /// <summary>
        /// Passing false means DisposeNative skips DeleteInstance, so disposing never destroys the
        /// native condition and only clears this wrapper's pointer.
        /// </summary>
        public unsafe Standard_Condition(global::Standard_Condition* nativeInstance) : base(nativeInstance, false)
        {
        }
        
        public new unsafe global::Standard_Condition* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }

        
        public unsafe void Set()
        {
            
            Standard_Condition_Set(_NativeInstance);
            GC.KeepAlive(this);
        }
        
        
        public unsafe void Reset()
        {
            
            Standard_Condition_Reset(_NativeInstance);
            GC.KeepAlive(this);
        }
        
        
        [return: MarshalAs (UnmanagedType.U1)]
        public unsafe bool Wait(int theTimeMilliseconds)
        {
            
            // Passes the timeout in milliseconds straight to the native wait and returns its bool
            // unchanged.
            bool __ret = Standard_Condition_Wait(_NativeInstance, theTimeMilliseconds);
            GC.KeepAlive(this);
            return __ret;
        }
        
        
        public unsafe void Wait()
        {
            
            Standard_Condition_Wait(_NativeInstance);
            GC.KeepAlive(this);
        }
        
        
        [return: MarshalAs (UnmanagedType.U1)]
        public unsafe bool Check()
        {
            
            bool __ret = Standard_Condition_Check(_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }
        
        
        [return: MarshalAs (UnmanagedType.U1)]
        public unsafe bool CheckReset()
        {
            
            bool __ret = Standard_Condition_CheckReset(_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }
        
        
        public unsafe IntPtr getHandle()
        {
            
            // Reads the first 32-bit int stored at the native object's address and widens it into
            // an IntPtr. No native function is called, so this relies on that field sitting at
            // offset zero in the native layout.
            IntPtr __ret = new IntPtr((*(int*)_NativeInstance));
            IntPtr _cxxresult_ = __ret;
            GC.KeepAlive(this);
            return _cxxresult_;
        }
    }
}
