using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using int8 = sbyte;
using int16 = short;
using int32 = int;
using int64 = long;
using size = nuint;
using uint8 = byte;
using uint16 = ushort;
using uint32 = uint;
using uint64 = ulong;

namespace TELVIBEX.Occt
{
    public sealed unsafe partial class Geom_UndefinedDerivative : Standard_DomainError
    {
        public global::Geom_UndefinedDerivative* NativeInstance
        {
            get
            {
                return (global::Geom_UndefinedDerivative*) _NativeInstance;
            }
        }

        /// <summary>Raises an exception of given type.</summary>
        /// <param name="theMessage">Additional message. Optional.</param>
        public static void Raise(string theMessage)
        {
            // A null message becomes a null pointer. Otherwise the text is copied into unmanaged
            // memory in the ANSI code page, and characters outside that code page may be replaced.
            sbyte* _str0 = (sbyte*) Marshal.StringToHGlobalAnsi(theMessage);
            try
            {
                Module1.tov(_str0);
            }
            finally
            {
                // The buffer is freed as soon as the call returns or throws, so the native side
                // must not keep the pointer.
                Marshal.FreeHGlobal((IntPtr) _str0);
            }
        }

        /// <summary>Creates C# wrapper out of native object, or <see langword="null"/> if pointer is <see langword="null"/>.</summary>
        /// <param name="instance">Native object.</param>
        /// <returns>Newly created C# wrapper; <see langword="null"/> if <paramref name="instance"/> is <see langword="null"/>.</returns>
        public static new Geom_UndefinedDerivative? CreateDowncasted(global::Geom_UndefinedDerivative* instance)
        {
            if (instance == null)
            {
                return null;
            }

            return new Geom_UndefinedDerivative(instance);
        }
    }
}
