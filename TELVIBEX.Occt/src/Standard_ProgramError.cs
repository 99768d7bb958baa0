/*
 * Wraps native Standard_ProgramError and its subtypes Standard_OutOfMemory and
 * Standard_NotImplemented on top of Standard_Failure. Each class exposes its pointer under its own
 * type and a Raise that hands a marshalled message to the matching native raise function.
 * Standard_ProgramError.CreateDowncasted decides which of the three wrappers a native pointer
 * gets.
 */
using System;
using System.Runtime.InteropServices;
using static global::Module1;

namespace TELVIBEX.Occt
{
    public class Standard_ProgramError : Standard_Failure
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe Standard_ProgramError(global::Standard_ProgramError* nativeInstance) : base((global::Standard_Failure*)nativeInstance)
        {
        }

        public new unsafe global::Standard_ProgramError* NativeInstance
        {
            get
            {
                return (global::Standard_ProgramError*)_NativeInstance;
            }
        }
        
        
        public static unsafe void Raise(string theMessage)
        {
            
            // The message is copied into unmanaged ANSI memory for the native raise, and the
            // finally block frees that buffer whether the call returns or throws.
            sbyte* __marshaled_theMessage = (sbyte*)Marshal.StringToHGlobalAnsi(theMessage);
            try
            {
                Standard_ProgramError_Raise(__marshaled_theMessage);
            }
            finally
            {
                Marshal.FreeHGlobal((IntPtr)__marshaled_theMessage);
            }
        }
        
        
        public static new unsafe Standard_ProgramError CreateDowncasted(global::Standard_ProgramError* instance)
        {
            if (instance == null)
            {
                // Null returns null before any type test.
                return null;
            }
                
            // Out-of-memory is tested first, then not-implemented; anything else gets the plain
            // wrapper. For example, a native Standard_NotImplemented fails the first test, passes
            // the second and comes back as a Standard_NotImplemented wrapper.
            if (Standard_Transient_IsKind((global::Standard_Transient*)instance, Standard_OutOfMemory_get_type())) {
                return new Standard_OutOfMemory((global::Standard_OutOfMemory*)instance);
            }
            if (Standard_Transient_IsKind((global::Standard_Transient*)instance, Standard_NotImplemented_get_type())) {
                return new Standard_NotImplemented((global::Standard_NotImplemented*)instance);
            }
            return new Standard_ProgramError(instance);
        }
    }
    
    public sealed class Standard_OutOfMemory : Standard_ProgramError
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe Standard_OutOfMemory(global::Standard_OutOfMemory* nativeInstance) : base((global::Standard_ProgramError*)nativeInstance)
        {
        }

        /// <summary>
        /// Casts the stored base-typed pointer back to Standard_OutOfMemory. The constructor stored
        /// it after a C# pointer cast, which keeps the address unchanged.
        /// </summary>
        public new unsafe global::Standard_OutOfMemory* NativeInstance
        {
            get
            {
                return (global::Standard_OutOfMemory*)_NativeInstance;
            }
        }
        
        
        public static new unsafe void Raise(string theMessage)
        {
            
            sbyte* __marshaled_theMessage = (sbyte*)Marshal.StringToHGlobalAnsi(theMessage);
            try
            {
                Standard_OutOfMemory_Raise(__marshaled_theMessage);
            }
            finally
            {
                Marshal.FreeHGlobal((IntPtr)__marshaled_theMessage);
            }
        }
        
        
        public static new unsafe Standard_OutOfMemory CreateDowncasted(global::Standard_OutOfMemory* instance)
        {
            // The sealed subtypes skip both the null check and the type tests and always construct
            // their own wrapper.
            return new Standard_OutOfMemory(instance);
        }
    }
    
    public sealed class Standard_NotImplemented : Standard_ProgramError
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe Standard_NotImplemented(global::Standard_NotImplemented* nativeInstance) : base((global::Standard_ProgramError*)nativeInstance)
        {
        }

        public new unsafe global::Standard_NotImplemented* NativeInstance
        {
            get
            {
                return (global::Standard_NotImplemented*)_NativeInstance;
            }
        }
        
        
        public static new unsafe void Raise(string theMessage)
        {
            
            // Uses the same marshalling as the base Raise, with the ANSI buffer freed in finally.
            sbyte* __marshaled_theMessage = (sbyte*)Marshal.StringToHGlobalAnsi(theMessage);
            try
            {
                Standard_NotImplemented_Raise(__marshaled_theMessage);
            }
            finally
            {
                Marshal.FreeHGlobal((IntPtr)__marshaled_theMessage);
            }
        }
        
        
        public static new unsafe Standard_NotImplemented CreateDowncasted(global::Standard_NotImplemented* instance)
        {
            return new Standard_NotImplemented(instance);
        }
    }
}
