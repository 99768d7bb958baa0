/*
 * Manages a native window-definition error object, sending a managed message to the native raise
 * routine and wrapping an error pointer. The message is copied to unmanaged ANSI memory for the
 * call and is released afterwards even if the call throws.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Window definition error
    /// </summary>
    public sealed unsafe partial class Aspect_WindowDefinitionError : Standard_OutOfRange
    {
        public global::Aspect_WindowDefinitionError* NativeInstance
        {
            get { return (global::Aspect_WindowDefinitionError*)_NativeInstance; }
        }

        public static void Raise(string theMessage)
        {
            // A null message yields IntPtr.Zero, so the native side receives a null pointer.
            // Freeing IntPtr.Zero in the finally block does nothing.
            var arg0 = Marshal.StringToHGlobalAnsi(theMessage);
            try
            {
                NativeMethods.Aspect_WindowDefinitionError_Raise((sbyte*)arg0);
            }
            finally
            {
                // The unmanaged copy is released once the native call returns or throws.
                Marshal.FreeHGlobal((IntPtr)arg0);
            }
        }

        /// <summary>
        /// Performs no runtime type check and always wraps the pointer as this exact type.
        /// </summary>
        public static Aspect_WindowDefinitionError CreateDowncasted(global::Aspect_WindowDefinitionError* instance)
        {
            return new Aspect_WindowDefinitionError(instance);
        }
    }
}
