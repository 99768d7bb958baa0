/*
 * Provides the root managed wrapper for native 2D geometry objects, together with the factory that
 * maps a raw Geom2d_Geometry pointer to the most derived known wrapper. CreateDowncasted runs
 * Module1.ajbs checks in a fixed order. For curves, points and vectors it delegates to those
 * classes' own CreateDowncasted, so the choice continues down the hierarchy. When nothing matches
 * it returns a plain Geom2d_Geometry wrapper.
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
    public unsafe partial class Geom2d_Geometry : Standard_Transient
    {
        /// <summary>
        /// Passes an InitMode to Standard_Transient without any native pointer; derived wrappers
        /// use this path.
        /// </summary>
        public Geom2d_Geometry(NativeInitTag.InitMode init) : base(init)
        {
        }

        /// <summary>Default constructor; always fails because the native class is abstract.</summary>
        public Geom2d_Geometry() : base(NativeInitTag.InitMode.Uninitialized)
        {
            // The flag never becomes true, so base.Dispose(true) always runs before the exception
            // leaves this constructor.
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

        /// <summary>Constructs C# wrapper for given native instance.</summary>
        /// <param name="nativeInstance">Native instance.</param>
        public Geom2d_Geometry(global::Geom2d_Geometry* nativeInstance) : base((global::Standard_Transient*) nativeInstance)
        {
        }

        public global::Geom2d_Geometry* NativeInstance
        {
            get
            {
                return (global::Geom2d_Geometry*) _NativeInstance;
            }
        }

        /// <summary>Creates C# wrapper out of native object, or <see langword="null"/> if pointer is <see langword="null"/>.</summary>
        /// <param name="instance">Native object.</param>
        /// <returns>Newly created C# wrapper; <see langword="null"/> if <paramref name="instance"/> is <see langword="null"/>.</returns>
        public static new Geom2d_Geometry? CreateDowncasted(global::Geom2d_Geometry* instance)
        {
            if (instance == null)
            {
                return null;
            }

            // The first passing check decides the result, so the order of these tests matters for
            // any object that would match more than one.
            if (Module1.ajbs((global::Standard_Transient*) instance, Module1.anry()))
            {
                return new Geom2d_AxisPlacement((global::Geom2d_AxisPlacement*) instance);
            }

            // For example, a native Bezier curve that passes this check goes to
            // Geom2d_Curve.CreateDowncasted and then to Geom2d_BoundedCurve.CreateDowncasted,
            // which returns a Geom2d_BezierCurve wrapper if its own test passes.
            if (Module1.ajbs((global::Standard_Transient*) instance, Module1.anrx()))
            {
                return Geom2d_Curve.CreateDowncasted((global::Geom2d_Curve*) instance);
            }

            if (Module1.ajbs((global::Standard_Transient*) instance, Module1.anrw()))
            {
                return Geom2d_Point.CreateDowncasted((global::Geom2d_Point*) instance);
            }

            if (Module1.ajbs((global::Standard_Transient*) instance, Module1.anrv()))
            {
                return Geom2d_Vector.CreateDowncasted((global::Geom2d_Vector*) instance);
            }

            // Fallback when no descriptor matched: the object is still wrapped, only at the most
            // general level.
            return new Geom2d_Geometry(instance);
        }
    }
}
