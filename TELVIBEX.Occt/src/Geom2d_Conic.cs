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
    public unsafe partial class Geom2d_Conic : Geom2d_Curve
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe Geom2d_Conic(global::Geom2d_Conic* nativeInstance) : base((global::Geom2d_Curve*)nativeInstance)
        {
        }

        /// <summary>Default constructor; always fails because the native class is abstract.</summary>
        public Geom2d_Conic() : base(NativeInitTag.InitMode.Uninitialized)
        {
            // _issuccess is never set, so Dispose always runs in the finally block before the
            // exception propagates.
            bool _issuccess = false;
            try
            {
                throw new NotImplementedException("Native class is abstract");
            }
            finally
            {
                if (!_issuccess)
                {
                    base.Dispose(true);
                }
            }
        }

        public global::Geom2d_Conic* NativeInstance
        {
            get
            {
                return (global::Geom2d_Conic*) _NativeInstance;
            }
        }

        /// <summary>Creates C# wrapper out of native object, or <see langword="null"/> if pointer is <see langword="null"/>.</summary>
        /// <param name="instance">Native object.</param>
        /// <returns>Newly created C# wrapper; <see langword="null"/> if <paramref name="instance"/> is <see langword="null"/>.</returns>
        public static new Geom2d_Conic? CreateDowncasted(global::Geom2d_Conic* instance)
        {
            if (instance == null)
            {
                return null;
            }

            // The four conic types are leaves and are built directly. The first passing test wins,
            // and anything unmatched falls through to a plain Geom2d_Conic.
            if (Module1.ajbs((global::Standard_Transient*) instance, Module1.anoh()))
            {
                return new Geom2d_Circle((global::Geom2d_Circle*) instance);
            }

            if (Module1.ajbs((global::Standard_Transient*) instance, Module1.anog()))
            {
                return new Geom2d_Ellipse((global::Geom2d_Ellipse*) instance);
            }

            if (Module1.ajbs((global::Standard_Transient*) instance, Module1.anof()))
            {
                return new Geom2d_Hyperbola((global::Geom2d_Hyperbola*) instance);
            }

            if (Module1.ajbs((global::Standard_Transient*) instance, Module1.anoe()))
            {
                return new Geom2d_Parabola((global::Geom2d_Parabola*) instance);
            }

            return new Geom2d_Conic(instance);
        }
    }
}
