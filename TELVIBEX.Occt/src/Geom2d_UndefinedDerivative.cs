/*
 * Raises a native UndefinedDerivative error from .NET. Raise copies the message into unmanaged
 * ANSI memory, hands it to Module1.tve and frees the copy in a finally block.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{

    public sealed unsafe partial class Geom2d_UndefinedDerivative : Standard_DomainError
    {
        public new global::Geom2d_UndefinedDerivative* NativeInstance => (global::Geom2d_UndefinedDerivative*)_NativeInstance;

        /// <summary>
        /// The finally block frees the unmanaged copy whether Module1.tve returns or throws.
        /// </summary>
        public static void Raise(string theMessage)
        {
            sbyte* unmanaged_theMessage = (sbyte*)Marshal.StringToHGlobalAnsi(theMessage);
            try
            {
                Module1.tve(unmanaged_theMessage);
            }
            finally
            {
                Marshal.FreeHGlobal((IntPtr)unmanaged_theMessage);
            }
        }

        /// <summary>
        /// Public factory that wraps the given pointer in a new object.
        /// </summary>
        public static Geom2d_UndefinedDerivative CreateDowncasted(global::Geom2d_UndefinedDerivative* instance)
        {
            return new Geom2d_UndefinedDerivative(instance);
        }
    }
}
