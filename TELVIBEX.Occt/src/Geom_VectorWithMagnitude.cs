/*
 * Wraps a native three-component vector object. Each method passes the cast _NativeInstance
 * pointer and its arguments to one Module1 routine, then calls GC.KeepAlive so the wrapper cannot
 * be collected mid-call. Nothing is computed or validated on the managed side, so a Scalar of 0.0,
 * for example, reaches Module1.amui unchanged. CreateDowncasted returns null for a null pointer
 * and otherwise always builds this sealed wrapper.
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
    public sealed unsafe partial class Geom_VectorWithMagnitude : Geom_Vector
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe Geom_VectorWithMagnitude(global::Geom_VectorWithMagnitude* nativeInstance) : base((global::Geom_Vector*)nativeInstance)
        {
        }

        /// <summary>
        /// Unchecked cast of the base pointer, which is valid because the constructor accepts only
        /// a Geom_VectorWithMagnitude pointer.
        /// </summary>
        public global::Geom_VectorWithMagnitude* NativeInstance
        {
            get
            {
                return (global::Geom_VectorWithMagnitude*) _NativeInstance;
            }
        }

        /// <summary>
        /// X, Y and Z go to Module1.amup together in a single call. The single-coordinate setters
        /// below each pass just one value to their own routine.
        /// </summary>
        public void SetCoord(double X, double Y, double Z)
        {
            Module1.amup((global::Geom_VectorWithMagnitude*) _NativeInstance, X, Y, Z);
            System.GC.KeepAlive(this);
        }

        public void SetX(double X)
        {
            Module1.amun((global::Geom_VectorWithMagnitude*) _NativeInstance, X);
            System.GC.KeepAlive(this);
        }

        public void SetY(double Y)
        {
            Module1.amum((global::Geom_VectorWithMagnitude*) _NativeInstance, Y);
            System.GC.KeepAlive(this);
        }

        public void SetZ(double Z)
        {
            Module1.amul((global::Geom_VectorWithMagnitude*) _NativeInstance, Z);
            System.GC.KeepAlive(this);
        }

        public void Divide(double Scalar)
        {
            // Scalar is forwarded as given, including 0.0 or negative values.
            Module1.amui((global::Geom_VectorWithMagnitude*) _NativeInstance, Scalar);
            System.GC.KeepAlive(this);
        }

        public void Multiply(double Scalar)
        {
            Module1.amuf((global::Geom_VectorWithMagnitude*) _NativeInstance, Scalar);
            System.GC.KeepAlive(this);
        }

        public void Normalize()
        {
            // Takes no argument; any effect comes entirely from Module1.amue.
            Module1.amue((global::Geom_VectorWithMagnitude*) _NativeInstance);
            System.GC.KeepAlive(this);
        }

        /// <summary>Creates C# wrapper out of native object, or <see langword="null"/> if pointer is <see langword="null"/>.</summary>
        /// <param name="instance">Native object.</param>
        /// <returns>Newly created C# wrapper; <see langword="null"/> if <paramref name="instance"/> is <see langword="null"/>.</returns>
        public static new Geom_VectorWithMagnitude? CreateDowncasted(global::Geom_VectorWithMagnitude* instance)
        {
            // A null pointer yields null instead of a wrapper around null.
            if (instance == null)
            {
                return null;
            }

            return new Geom_VectorWithMagnitude(instance);
        }
    }
}
