/*
 * Exposes a native transformation object by reading fields at fixed byte offsets and by handing an
 * inner address to Module1 routines. The scale factor is read as a double at offset 8, and the
 * form as an int32 at offset 16. Value, Invert and Power pass the address at offset 8 to Module1
 * as a gp_Trsf pointer, so these offsets must match the native layout exactly. Each member ends
 * with GC.KeepAlive so the wrapper cannot be collected during the raw access.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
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
    public sealed unsafe class Geom_Transformation : Standard_Transient
    {
        /// <summary>Constructs C# wrapper for given native instance.</summary>
        /// <param name="nativeInstance">Native instance.</param>
        public Geom_Transformation(global::Geom_Transformation* nativeInstance) : base((global::Standard_Transient*) nativeInstance)
        {
        }

        public global::Geom_Transformation* NativeInstance
        {
            get
            {
                return (global::Geom_Transformation*) _NativeInstance;
            }
        }

        public bool IsNegative()
        {
            int32 result;
            // The sign of the scale stored at offset 8 decides the answer. A scale of -2.0 gives
            // true, while 0.0 and 2.0 give false; NaN also gives false, because any comparison
            // with NaN is false.
            if (*(double*) ((nint) _NativeInstance + 8) < 0.0)
            {
                result = 1;
            }
            else
            {
                result = 0;
            }
            System.GC.KeepAlive(this);
            return result != 0;
        }

        public TrsfForm Form()
        {
            // The int32 read at offset 16 is cast to TrsfForm by number. A value with no named
            // member still casts without error.
            int32 result = *(int32*) ((nint) _NativeInstance + 16);
            System.GC.KeepAlive(this);
            return (TrsfForm) result;
        }

        public double ScaleFactor()
        {
            double result = *(double*) ((nint) _NativeInstance + 8);
            System.GC.KeepAlive(this);
            return result;
        }

        public double Value(int32 theRow, int32 theCol)
        {
            // theRow and theCol pass unchanged to Module1.ajiw together with the embedded gp_Trsf
            // address; no range check happens here.
            double result = Module1.ajiw((gp_Trsf*) ((nint) _NativeInstance + 8), theRow, theCol);
            System.GC.KeepAlive(this);
            return result;
        }

        public void Invert()
        {
            // Any change Module1.ajiv makes lands in the same memory that ScaleFactor and Form
            // read directly at offsets 8 and 16.
            Module1.ajiv((gp_Trsf*) ((nint) _NativeInstance + 8));
            System.GC.KeepAlive(this);
        }

        public void Power(int32 N)
        {
            Module1.ajis((gp_Trsf*) ((nint) _NativeInstance + 8), N);
            System.GC.KeepAlive(this);
        }

        /// <summary>Creates C# wrapper out of native object, or <see langword="null"/> if pointer is <see langword="null"/>.</summary>
        /// <param name="instance">Native object.</param>
        /// <returns>Newly created C# wrapper; <see langword="null"/> if <paramref name="instance"/> is <see langword="null"/>.</returns>
        public static new Geom_Transformation? CreateDowncasted(global::Geom_Transformation* instance)
        {
            // Null maps to null. The class is sealed, so no subtype test is needed.
            if (instance == null)
            {
                return null;
            }

            return new Geom_Transformation(instance);
        }
    }
}
