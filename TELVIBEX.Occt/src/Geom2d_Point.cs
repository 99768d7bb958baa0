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
    public unsafe partial class Geom2d_Point : Geom2d_Geometry
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe Geom2d_Point(global::Geom2d_Point* nativeInstance) : base((global::Geom2d_Geometry*)nativeInstance)
        {
        }

        /// <summary>Default constructor; always fails because the native class is abstract.</summary>
        public Geom2d_Point() : base(NativeInitTag.InitMode.Uninitialized)
        {
            // _issuccess stays false, so the finally block always disposes before the exception
            // leaves.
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

        public global::Geom2d_Point* NativeInstance
        {
            get
            {
                return (global::Geom2d_Point*) _NativeInstance;
            }
        }

        /// <summary>Creates C# wrapper out of native object, or <see langword="null"/> if pointer is <see langword="null"/>.</summary>
        /// <param name="instance">Native object.</param>
        /// <returns>Newly created C# wrapper; <see langword="null"/> if <paramref name="instance"/> is <see langword="null"/>.</returns>
        public static new Geom2d_Point? CreateDowncasted(global::Geom2d_Point* instance)
        {
            if (instance == null)
            {
                return null;
            }

            // Only CartesianPoint is tested. Any other point stays a plain Geom2d_Point.
            if (Module1.ajbs((global::Standard_Transient*) instance, Module1.anop()))
            {
                return new Geom2d_CartesianPoint((global::Geom2d_CartesianPoint*) instance);
            }

            return new Geom2d_Point(instance);
        }
    }
}
