/*
 * Wraps native Standard_TypeMismatch on top of Standard_DomainError. It exposes the typed pointer,
 * a Raise that forwards a marshalled message, and a CreateDowncasted that wraps a pointer
 * directly.
 */
using System;
using System.Runtime.InteropServices;
using static global::Module1;

namespace TELVIBEX.Occt
{
    public sealed class Standard_TypeMismatch : Standard_DomainError
    {
        public unsafe Standard_TypeMismatch(global::Standard_TypeMismatch* nativeInstance) : base((global::Standard_DomainError*)nativeInstance)
        {
        }

        public new unsafe global::Standard_TypeMismatch* NativeInstance
        {
            get
            {
                return (global::Standard_TypeMismatch*)_NativeInstance;
            }
        }
        
        
        public static new unsafe void Raise(string theMessage)
        {
            
            // The ANSI copy of the message is freed in finally whether the native raise returns or
            // throws.
            sbyte* __marshaled_theMessage = (sbyte*)Marshal.StringToHGlobalAnsi(theMessage);
            try
            {
                Standard_TypeMismatch_Raise(__marshaled_theMessage);
            }
            finally
            {
                Marshal.FreeHGlobal((IntPtr)__marshaled_theMessage);
            }
        }
        
        
        public static new unsafe Standard_TypeMismatch CreateDowncasted(global::Standard_TypeMismatch* instance)
        {
            // With no null test or type test, every pointer, null included, gets a new wrapper.
            return new Standard_TypeMismatch(instance);
        }
    }
}
