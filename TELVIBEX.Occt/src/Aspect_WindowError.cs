/*
 * Manages a native window error object: Raise copies the message into unmanaged ANSI memory,
 * passes it to the native raise routine, then frees it. CreateDowncasted wraps a pointer without
 * checking its type.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Window error
    /// </summary>
    public sealed unsafe partial class Aspect_WindowError : Standard_OutOfRange
    {
        public global::Aspect_WindowError* NativeInstance
        {
            get { return (global::Aspect_WindowError*)_NativeInstance; }
        }

        public static void Raise(string theMessage)
        {
            // Characters outside the system ANSI code page do not survive this conversion
            // unchanged. A null message becomes a null pointer.
            var arg0 = Marshal.StringToHGlobalAnsi(theMessage);
            try
            {
                NativeMethods.Aspect_WindowError_Raise((sbyte*)arg0);
            }
            finally
            {
                // Frees the copy made above after the native call returns or throws.
                Marshal.FreeHGlobal((IntPtr)arg0);
            }
        }

        public static Aspect_WindowError CreateDowncasted(global::Aspect_WindowError* instance)
        {
            return new Aspect_WindowError(instance);
        }
    }
}
