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
    public sealed unsafe partial class Geom2d_CartesianPoint : Geom2d_Point
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe Geom2d_CartesianPoint(global::Geom2d_CartesianPoint* nativeInstance) : base((global::Geom2d_Point*)nativeInstance)
        {
        }

        public global::Geom2d_CartesianPoint* NativeInstance
        {
            get
            {
                return (global::Geom2d_CartesianPoint*) _NativeInstance;
            }
        }

        /// <summary>
        /// SetCoord sets both coordinates in one call, while SetX and SetY each change one. All of
        /// them edit the native point in place.
        /// </summary>
        public void SetCoord(double X, double Y)
        {
            Module1.anon((global::Geom2d_CartesianPoint*) _NativeInstance, X, Y);
            System.GC.KeepAlive(this);
        }

        public void SetX(double X)
        {
            Module1.anol((global::Geom2d_CartesianPoint*) _NativeInstance, X);
            System.GC.KeepAlive(this);
        }

        public void SetY(double Y)
        {
            Module1.anok((global::Geom2d_CartesianPoint*) _NativeInstance, Y);
            System.GC.KeepAlive(this);
        }

        /// <summary>Creates C# wrapper out of native object, or <see langword="null"/> if pointer is <see langword="null"/>.</summary>
        /// <param name="instance">Native object.</param>
        /// <returns>Newly created C# wrapper; <see langword="null"/> if <paramref name="instance"/> is <see langword="null"/>.</returns>
        public static new Geom2d_CartesianPoint? CreateDowncasted(global::Geom2d_CartesianPoint* instance)
        {
            // A null pointer gives null. This type is a leaf, so there is nothing further to test.
            if (instance == null)
            {
                return null;
            }

            return new Geom2d_CartesianPoint(instance);
        }
    }
}
