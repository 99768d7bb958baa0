/*
 * Raises a native UndefinedValue error from .NET. Raise copies the message into unmanaged ANSI
 * memory, passes it to Module1.tur and frees the copy in a finally block.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{

    public sealed unsafe partial class Geom2d_UndefinedValue : Standard_DomainError
    {
        public new global::Geom2d_UndefinedValue* NativeInstance => (global::Geom2d_UndefinedValue*)_NativeInstance;

        /// <summary>
        /// The copy is freed whether Module1.tur returns or throws, so no unmanaged memory is left
        /// behind.
        /// </summary>
        public static void Raise(string theMessage)
        {
            sbyte* unmanaged_theMessage = (sbyte*)Marshal.StringToHGlobalAnsi(theMessage);
            try
            {
                Module1.tur(unmanaged_theMessage);
            }
            finally
            {
                Marshal.FreeHGlobal((IntPtr)unmanaged_theMessage);
            }
        }

        public static Geom2d_UndefinedValue CreateDowncasted(global::Geom2d_UndefinedValue* instance)
        {
            return new Geom2d_UndefinedValue(instance);
        }
    }
}
