/*
 * Wraps native Standard_NoSuchObject on top of Standard_DomainError. It exposes the pointer under
 * the derived type, forwards Raise with a marshalled message and builds wrappers through
 * CreateDowncasted.
 */
using System;
using System.Runtime.InteropServices;
using static global::Module1;

namespace TELVIBEX.Occt
{
    public sealed class Standard_NoSuchObject : Standard_DomainError
    {
        public unsafe Standard_NoSuchObject(global::Standard_NoSuchObject* nativeInstance) : base((global::Standard_DomainError*)nativeInstance)
        {
        }

        public new unsafe global::Standard_NoSuchObject* NativeInstance
        {
            get
            {
                return (global::Standard_NoSuchObject*)_NativeInstance;
            }
        }
        
        
        public static new unsafe void Raise(string theMessage)
        {
            
            // The message is copied into unmanaged ANSI memory for the native raise, and the
            // finally block frees it whether the call returns or throws.
            sbyte* __marshaled_theMessage = (sbyte*)Marshal.StringToHGlobalAnsi(theMessage);
            try
            {
                Standard_NoSuchObject_Raise(__marshaled_theMessage);
            }
            finally
            {
                Marshal.FreeHGlobal((IntPtr)__marshaled_theMessage);
            }
        }
        
        
        public static new unsafe Standard_NoSuchObject CreateDowncasted(global::Standard_NoSuchObject* instance)
        {
            // No subtypes are tested, so every pointer, null included, gets a new
            // Standard_NoSuchObject wrapper.
            return new Standard_NoSuchObject(instance);
        }
    }
}
