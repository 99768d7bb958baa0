/*
 * Gives managed access to a native Standard_AbortiveTransaction. The constructor hands the pointer
 * to the Standard_Failure base, NativeInstance casts the stored base pointer back to the derived
 * type, and Raise passes a message to the native raise function.
 */
using System;
using System.Runtime.InteropServices;
using static global::Module1;

namespace TELVIBEX.Occt
{
    public sealed class Standard_AbortiveTransaction : Standard_Failure
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe Standard_AbortiveTransaction(global::Standard_AbortiveTransaction* nativeInstance) : base((global::Standard_Failure*)nativeInstance)
        {
        }

        public new unsafe global::Standard_AbortiveTransaction* NativeInstance
        {
            get
            {
                return (global::Standard_AbortiveTransaction*)_NativeInstance;
            }
        }
        
        
        public static new unsafe void Raise(string theMessage)
        {
            
            // The message is copied into unmanaged ANSI memory for the native call, and the
            // finally block frees it whether the call returns or throws.
            sbyte* __marshaled_theMessage = (sbyte*)Marshal.StringToHGlobalAnsi(theMessage);
            try
            {
                Standard_AbortiveTransaction_Raise(__marshaled_theMessage);
            }
            finally
            {
                Marshal.FreeHGlobal((IntPtr)__marshaled_theMessage);
            }
        }
        
        
        public static new unsafe Standard_AbortiveTransaction CreateDowncasted(global::Standard_AbortiveTransaction* instance)
        {
            return new Standard_AbortiveTransaction(instance);
        }
    }
}
