/*
 * Exposes native Standard_Dump helpers through a managed wrapper. NativeDumpBase holds an optional
 * pointer with an ownership flag, and it releases and clears that pointer on Dispose or
 * finalization. The sealed Standard_Dump never owns its pointer. Its working members are static:
 * they convert managed arguments to their native forms, call the native helper and return the
 * result as a managed value, without using any instance.
 */
using System;
using System.Runtime.InteropServices;
using static global::Module1;

namespace TELVIBEX.Occt
{
    public abstract class NativeDumpBase : IDisposable
    {
        public enum InitMode
        {
            Uninitialized = 0,
        }
        
        protected unsafe global::Standard_Dump* _NativeInstance;
        protected bool _DeleteOnFinalize;
        
        protected virtual unsafe void DeleteInstance()
        {
            
            global::Standard_Dump* __native = _NativeInstance;
            if(__native != null) {
                // Releases the native object with delete and nulls the field so a repeated call
                // does nothing.
                delete((void*)__native, 1u);
                _NativeInstance = null;
            }
        }
        
        public unsafe NativeDumpBase(global::Standard_Dump* instance, 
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
                return _NativeInstance == ((NativeDumpBase)obj)._NativeInstance;
            }
            else
            {
                return false;
            }
        }
        
        public override unsafe int GetHashCode()
        {
            // Casting the pointer to int gives equal hashes to wrappers over the same native
            // object, which matches Equals. In a 64-bit process only the low 32 bits take part.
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

        ~NativeDumpBase()
        {
            Dispose(false);
        }

        
        public unsafe NativeDumpBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
    }
    
    public sealed class Standard_Dump : NativeDumpBase
    {
        public unsafe Standard_Dump(global::Standard_Dump* nativeInstance) : base(nativeInstance, false)
        {
        }
        
        public new unsafe global::Standard_Dump* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }

        
        [return: MarshalAs (UnmanagedType.U1)]
        public unsafe static bool HasChildKey(TCollection_AsciiString theSourceValue)
        {
            
            // Passes the wrapped string's native pointer. A null theSourceValue throws
            // NullReferenceException before the native call is made.
            return Standard_Dump_HasChildKey(theSourceValue.NativeInstance);
        }
        
        
        public unsafe static string JsonKeyToString(Standard_JsonKey theKey)
        {
            // The managed enum value is cast to the native enum with the same underlying number,
            // and the null-terminated char pointer that comes back is copied into a new managed
            // string.
            return new string(Standard_Dump_JsonKeyToString((global::Standard_JsonKey)theKey));
        }
        
        
        public unsafe static int JsonKeyLength(Standard_JsonKey theKey)
        {
            
            // Uses the same enum cast as JsonKeyToString and returns the native count as it is.
            int __ret = Standard_Dump_JsonKeyLength((global::Standard_JsonKey)theKey);
            return __ret;
        }
    }
}
