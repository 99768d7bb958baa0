/*
 * Wraps native 2D vector objects and picks the most specific wrapper for a raw vector pointer.
 * Reverse, X and Y each cast _NativeInstance, call one Module1 routine and then GC.KeepAlive, so
 * the wrapper stays reachable until native code returns. CreateDowncasted tests for a direction
 * first and then for a vector with magnitude, and wraps anything else as a plain Geom2d_Vector.
 * The default constructor always throws because the native class cannot be created directly.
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
    public unsafe partial class Geom2d_Vector : Geom2d_Geometry
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe Geom2d_Vector(global::Geom2d_Vector* nativeInstance) : base((global::Geom2d_Geometry*)nativeInstance)
        {
        }

        /// <summary>Default constructor; always fails because the native class is abstract.</summary>
        public Geom2d_Vector() : base(NativeInitTag.InitMode.Uninitialized)
        {
            // _issuccess stays false on every path, so the finally block always disposes the base
            // before the NotImplementedException propagates.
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

        public global::Geom2d_Vector* NativeInstance
        {
            get
            {
                return (global::Geom2d_Vector*) _NativeInstance;
            }
        }

        public void Reverse()
        {
            // No arguments are passed and nothing is returned; any change happens entirely inside
            // Module1.anny.
            Module1.anny((global::Geom2d_Vector*) _NativeInstance);
            System.GC.KeepAlive(this);
        }

        public double X()
        {
            // The value is read into a local before KeepAlive so that the wrapper is still
            // reachable while Module1.annu runs.
            double result = Module1.annu((global::Geom2d_Vector*) _NativeInstance);
            System.GC.KeepAlive(this);
            return result;
        }

        public double Y()
        {
            double result = Module1.annt((global::Geom2d_Vector*) _NativeInstance);
            System.GC.KeepAlive(this);
            return result;
        }

        /// <summary>Creates C# wrapper out of native object, or <see langword="null"/> if pointer is <see langword="null"/>.</summary>
        /// <param name="instance">Native object.</param>
        /// <returns>Newly created C# wrapper; <see langword="null"/> if <paramref name="instance"/> is <see langword="null"/>.</returns>
        public static new Geom2d_Vector? CreateDowncasted(global::Geom2d_Vector* instance)
        {
            if (instance == null)
            {
                return null;
            }

            // Tests run in order and the first match wins. A pointer that matches neither test
            // still gets a Geom2d_Vector wrapper rather than null.
            if (Module1.ajbs((global::Standard_Transient*) instance, Module1.annq()))
            {
                return new Geom2d_Direction((global::Geom2d_Direction*) instance);
            }

            if (Module1.ajbs((global::Standard_Transient*) instance, Module1.annp()))
            {
                return new Geom2d_VectorWithMagnitude((global::Geom2d_VectorWithMagnitude*) instance);
            }

            return new Geom2d_Vector(instance);
        }
    }
}
