using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Defines exception raised in case of inability to obtain requested type of license
    /// </summary>
    public sealed unsafe partial class Standard_LicenseNotFound : Standard_LicenseError
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe Standard_LicenseNotFound(global::Standard_LicenseNotFound* nativeInstance) : base((global::Standard_LicenseError*)nativeInstance)
        {
        }

        
        /// <summary>
        /// Reinterprets the stored base pointer as this native type without any check.
        /// </summary>
        public new unsafe global::Standard_LicenseNotFound* NativeInstance
        {
            get { unsafe { return (global::Standard_LicenseNotFound*)_NativeInstance; } }
        }
        
        /// <summary>
        /// Raise LicenseNotFound
        /// </summary>
        public new static void Raise(string theMessage)
        {
            unsafe
            {
                // The message is copied to unmanaged ANSI memory and freed once the call returns.
                // A null message becomes a null pointer.
                var __arg0 = (sbyte*)Marshal.StringToHGlobalAnsi(theMessage);
                Module1.abon(__arg0);
                Marshal.FreeHGlobal((IntPtr)__arg0);
            }
        }

        /// <summary>
        /// The class is sealed, so no further test is made. Standard_LicenseError.CreateDowncasted
        /// also produces this type.
        /// </summary>
        public new static Standard_LicenseNotFound CreateDowncasted(global::Standard_LicenseNotFound* instance)
        {
            unsafe
            {
                return new Standard_LicenseNotFound(instance);
            }
        }
    }
}
