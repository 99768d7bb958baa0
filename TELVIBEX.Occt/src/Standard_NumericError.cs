/*
 * Wraps native Standard_NumericError and Standard_DivideByZero on top of Standard_Failure. Each
 * class exposes its typed pointer and a Raise that marshals a message to the native raise
 * function. Standard_NumericError.CreateDowncasted inspects a native object's runtime type and
 * returns the most specific managed wrapper among divide-by-zero, overflow, underflow and the
 * plain numeric error.
 */
using System;
using System.Runtime.InteropServices;
using static global::Module1;

namespace TELVIBEX.Occt
{
    public class Standard_NumericError : Standard_Failure
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe Standard_NumericError(global::Standard_NumericError* nativeInstance) : base((global::Standard_Failure*)nativeInstance)
        {
        }

        public new unsafe global::Standard_NumericError* NativeInstance
        {
            get
            {
                return (global::Standard_NumericError*)_NativeInstance;
            }
        }
        
        
        public static unsafe void Raise(string theMessage)
        {
            
            // The ANSI copy of the message lives only for the native call, and the finally block
            // frees it whether the call returns or throws.
            sbyte* __marshaled_theMessage = (sbyte*)Marshal.StringToHGlobalAnsi(theMessage);
            try
            {
                Standard_NumericError_Raise(__marshaled_theMessage);
            }
            finally
            {
                Marshal.FreeHGlobal((IntPtr)__marshaled_theMessage);
            }
        }
        
        
        public static new unsafe Standard_NumericError CreateDowncasted(global::Standard_NumericError* instance)
        {
            // Null in gives null out, before any type test touches the pointer.
            if (instance == null)
            {
                return null;
            }
                
            // Checks run in order and the first match wins. For example, a native
            // Standard_Overflow fails the divide-by-zero test, passes the overflow test and comes
            // back as a Standard_Overflow wrapper. An object matching none of the three gets a
            // Standard_NumericError wrapper.
            if (Standard_Transient_IsKind((global::Standard_Transient*)instance, Standard_DivideByZero_get_type())) {
                return new Standard_DivideByZero((global::Standard_DivideByZero*)instance);
            }
            if (Standard_Transient_IsKind((global::Standard_Transient*)instance, Standard_Overflow_get_type())) {
                return new Standard_Overflow((global::Standard_Overflow*)instance);
            }
            if (Standard_Transient_IsKind((global::Standard_Transient*)instance, Standard_Underflow_get_type())) {
                return new Standard_Underflow((global::Standard_Underflow*)instance);
            }
            return new Standard_NumericError(instance);
        }
    }
    
    public sealed class Standard_DivideByZero : Standard_NumericError
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe Standard_DivideByZero(global::Standard_DivideByZero* nativeInstance) : base((global::Standard_NumericError*)nativeInstance)
        {
        }

        public new unsafe global::Standard_DivideByZero* NativeInstance
        {
            get
            {
                return (global::Standard_DivideByZero*)_NativeInstance;
            }
        }
        
        
        public static new unsafe void Raise(string theMessage)
        {
            
            sbyte* __marshaled_theMessage = (sbyte*)Marshal.StringToHGlobalAnsi(theMessage);
            try
            {
                Standard_DivideByZero_Raise(__marshaled_theMessage);
            }
            finally
            {
                Marshal.FreeHGlobal((IntPtr)__marshaled_theMessage);
            }
        }
        
        
        public static new unsafe Standard_DivideByZero CreateDowncasted(global::Standard_DivideByZero* instance)
        {
            // There is no null test here, unlike the base version, so a null pointer still yields
            // a wrapper object.
            return new Standard_DivideByZero(instance);
        }
    }
}
