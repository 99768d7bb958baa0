/*
 * Wraps native Standard_DimensionError and its subtype Standard_DimensionMismatch as a matching
 * managed pair on top of Standard_DomainError. Each class exposes its pointer under its own type
 * and forwards Raise with a marshalled message. CreateDowncasted picks the most specific wrapper
 * for a given native pointer.
 */
using System;
using System.Runtime.InteropServices;
using static global::Module1;

namespace TELVIBEX.Occt
{
    public class Standard_DimensionError : Standard_DomainError
    {
        public unsafe Standard_DimensionError(global::Standard_DimensionError* nativeInstance) : base((global::Standard_DomainError*)nativeInstance)
        {
        }

        public new unsafe global::Standard_DimensionError* NativeInstance
        {
            get
            {
                return (global::Standard_DimensionError*)_NativeInstance;
            }
        }
        
        
        public static unsafe void Raise(string theMessage)
        {
            
            // The message is copied into unmanaged ANSI memory for the native raise, and the
            // finally block frees that buffer whether the call returns or throws.
            sbyte* __marshaled_theMessage = (sbyte*)Marshal.StringToHGlobalAnsi(theMessage);
            try
            {
                Standard_DimensionError_Raise(__marshaled_theMessage);
            }
            finally
            {
                Marshal.FreeHGlobal((IntPtr)__marshaled_theMessage);
            }
        }
        
        
        public static new unsafe Standard_DimensionError CreateDowncasted(global::Standard_DimensionError* instance)
        {
            // A null pointer gives null rather than a wrapper around nothing.
            if (instance == null)
            {
                return null;
            }
                
            // Standard_Transient_IsKind tests the native object's runtime type. A pointer typed as
            // Standard_DimensionError that actually refers to a Standard_DimensionMismatch
            // therefore comes back as a Standard_DimensionMismatch wrapper, and any other object
            // gets the plain Standard_DimensionError wrapper.
            if (Standard_Transient_IsKind((global::Standard_Transient*)instance, Standard_DimensionMismatch_get_type())) {
                return new Standard_DimensionMismatch((global::Standard_DimensionMismatch*)instance);
            }
            return new Standard_DimensionError(instance);
        }
    }
    
    public sealed class Standard_DimensionMismatch : Standard_DimensionError
    {
        public unsafe Standard_DimensionMismatch(global::Standard_DimensionMismatch* nativeInstance) : base((global::Standard_DimensionError*)nativeInstance)
        {
        }

        public new unsafe global::Standard_DimensionMismatch* NativeInstance
        {
            get
            {
                return (global::Standard_DimensionMismatch*)_NativeInstance;
            }
        }
        
        
        public static new unsafe void Raise(string theMessage)
        {
            
            sbyte* __marshaled_theMessage = (sbyte*)Marshal.StringToHGlobalAnsi(theMessage);
            try
            {
                Standard_DimensionMismatch_Raise(__marshaled_theMessage);
            }
            finally
            {
                Marshal.FreeHGlobal((IntPtr)__marshaled_theMessage);
            }
        }
        
        
        public static new unsafe Standard_DimensionMismatch CreateDowncasted(global::Standard_DimensionMismatch* instance)
        {
            return new Standard_DimensionMismatch(instance);
        }
    }
}
