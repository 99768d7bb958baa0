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
    public sealed unsafe partial class Geom_UndefinedValue : Standard_DomainError
    {
        public global::Geom_UndefinedValue* NativeInstance
        {
            get
            {
                return (global::Geom_UndefinedValue*) _NativeInstance;
            }
        }

        /// <summary>Raises an exception of given type.</summary>
        /// <param name="theMessage">Additional message. Optional.</param>
        public static void Raise(string theMessage)
        {
            // Copies the message into unmanaged ANSI memory. A null message gives a null pointer,
            // and characters that cannot be represented may be replaced.
            sbyte* _str0 = (sbyte*) Marshal.StringToHGlobalAnsi(theMessage);
            try
            {
                Module1.toh(_str0);
            }
            finally
            {
                // The buffer is released once the call returns or throws, so native code must not hold on to it.
                Marshal.FreeHGlobal((IntPtr) _str0);
            }
        }

        /// <summary>Creates C# wrapper out of native object, or <see langword="null"/> if pointer is <see langword="null"/>.</summary>
        /// <param name="instance">Native object.</param>
        /// <returns>Newly created C# wrapper; <see langword="null"/> if <paramref name="instance"/> is <see langword="null"/>.</returns>
        public static new Geom_UndefinedValue? CreateDowncasted(global::Geom_UndefinedValue* instance)
        {
            if (instance == null)
            {
                return null;
            }

            return new Geom_UndefinedValue(instance);
        }
    }
}
