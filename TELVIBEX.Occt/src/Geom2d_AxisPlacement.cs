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
    public sealed unsafe partial class Geom2d_AxisPlacement : Geom2d_Geometry
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe Geom2d_AxisPlacement(global::Geom2d_AxisPlacement* nativeInstance) : base((global::Geom2d_Geometry*)nativeInstance)
        {
        }

        public global::Geom2d_AxisPlacement* NativeInstance
        {
            get
            {
                return (global::Geom2d_AxisPlacement*) _NativeInstance;
            }
        }

        /// <summary>
        /// Reverses the native axis in place. Other wrappers of the same pointer see the change.
        /// </summary>
        public void Reverse()
        {
            Module1.anrt((global::Geom2d_AxisPlacement*) _NativeInstance);
            System.GC.KeepAlive(this);
        }

        /// <summary>Creates C# wrapper out of native object, or <see langword="null"/> if pointer is <see langword="null"/>.</summary>
        /// <param name="instance">Native object.</param>
        /// <returns>Newly created C# wrapper; <see langword="null"/> if <paramref name="instance"/> is <see langword="null"/>.</returns>
        public static new Geom2d_AxisPlacement? CreateDowncasted(global::Geom2d_AxisPlacement* instance)
        {
            // A null pointer gives null. This type is a leaf, so no further tests are needed.
            if (instance == null)
            {
                return null;
            }

            return new Geom2d_AxisPlacement(instance);
        }
    }
}
