/*
 * Wraps a native Standard_LicenseError, an exception type derived from Standard_Failure. Raise
 * passes a message to a native function as a temporary ANSI string. CreateDowncasted picks which
 * managed class will wrap a native pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Defines general exception attached to licensing mechanism
    /// </summary>
    public unsafe partial class Standard_LicenseError : Standard_Failure
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe Standard_LicenseError(global::Standard_LicenseError* nativeInstance) : base((global::Standard_Failure*)nativeInstance)
        {
        }

        
        public new unsafe global::Standard_LicenseError* NativeInstance
        {
            // Reinterprets the pointer held by the base class as this type.
            get { unsafe { return (global::Standard_LicenseError*)_NativeInstance; } }
        }
        
        /// <summary>
        /// Raise LicenseError
        /// </summary>
        public new static void Raise(string theMessage)
        {
            unsafe
            {
                // The message is copied into unmanaged memory and freed after the native call
                // returns; a null message is passed as a null pointer.
                var __arg0 = (sbyte*)Marshal.StringToHGlobalAnsi(theMessage);
                Module1.abpa(__arg0);
                Marshal.FreeHGlobal((IntPtr)__arg0);
            }
        }

        /// <summary>
        /// Handles downcasting to derived managed type
        /// </summary>
        public new static Standard_LicenseError CreateDowncasted(global::Standard_LicenseError* instance)
        {
            unsafe
            {
                // A null native pointer gives null rather than an empty wrapper.
                if (instance == null)
                {
                    return null;
                }
                // When Module1.ajbs returns true for the instance and the result of
                // Module1.abot(), the object is wrapped as the derived Standard_LicenseNotFound.
                if (Module1.ajbs((global::Standard_Transient*)instance, Module1.abot()))
                {
                    return new Standard_LicenseNotFound((global::Standard_LicenseNotFound*)instance);
                }
                return new Standard_LicenseError(instance);
            }
        }
    }
}
