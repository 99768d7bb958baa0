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
    public sealed unsafe partial class Geom2d_Direction : Geom2d_Vector
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe Geom2d_Direction(global::Geom2d_Direction* nativeInstance) : base((global::Geom2d_Vector*)nativeInstance)
        {
        }

        public global::Geom2d_Direction* NativeInstance
        {
            get
            {
                return (global::Geom2d_Direction*) _NativeInstance;
            }
        }

        public void SetCoord(double X, double Y)
        {
            // The setters write to the native direction in place. Other wrappers of the same
            // pointer see the change.
            Module1.annn((global::Geom2d_Direction*) _NativeInstance, X, Y);
            System.GC.KeepAlive(this);
        }

        public void SetX(double X)
        {
            Module1.annl((global::Geom2d_Direction*) _NativeInstance, X);
            System.GC.KeepAlive(this);
        }

        public void SetY(double Y)
        {
            Module1.annk((global::Geom2d_Direction*) _NativeInstance, Y);
            System.GC.KeepAlive(this);
        }

        /// <summary>Creates C# wrapper out of native object, or <see langword="null"/> if pointer is <see langword="null"/>.</summary>
        /// <param name="instance">Native object.</param>
        /// <returns>Newly created C# wrapper; <see langword="null"/> if <paramref name="instance"/> is <see langword="null"/>.</returns>
        public static new Geom2d_Direction? CreateDowncasted(global::Geom2d_Direction* instance)
        {
            // A null pointer gives null. This type is a leaf, so no further tests are needed.
            if (instance == null)
            {
                return null;
            }

            return new Geom2d_Direction(instance);
        }
    }
}
