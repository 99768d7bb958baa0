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
    public sealed unsafe partial class Geom2d_Circle : Geom2d_Conic
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal unsafe Geom2d_Circle(global::Geom2d_Circle* nativeInstance) : base((global::Geom2d_Conic*)nativeInstance)
        {
        }

        internal global::Geom2d_Circle* NativeInstance
        {
            get
            {
                return (global::Geom2d_Circle*) _NativeInstance;
            }
        }

        public void SetCirc2d(gp_Circ2d C)
        {
            // Edits the native circle in place. Every wrapper of the same pointer sees the new
            // values.
            Module1.anoc((global::Geom2d_Circle*) _NativeInstance, C.NativeInstance);
            System.GC.KeepAlive(this);
        }

        public void SetRadius(double R)
        {
            Module1.anob((global::Geom2d_Circle*) _NativeInstance, R);
            System.GC.KeepAlive(this);
        }

        public double Radius()
        {
            // Keeps this wrapper reachable until the native read finishes, so collection cannot
            // end the native object's lifetime during the call.
            double result = Module1.annz((global::Geom2d_Circle*) _NativeInstance);
            System.GC.KeepAlive(this);
            return result;
        }

        /// <summary>Creates C# wrapper out of native object, or <see langword="null"/> if pointer is <see langword="null"/>.</summary>
        /// <param name="instance">Native object.</param>
        /// <returns>Newly created C# wrapper; <see langword="null"/> if <paramref name="instance"/> is <see langword="null"/>.</returns>
        internal static new Geom2d_Circle? CreateDowncasted(global::Geom2d_Circle* instance)
        {
            if (instance == null)
            {
                return null;
            }

            return new Geom2d_Circle(instance);
        }
    }
}
