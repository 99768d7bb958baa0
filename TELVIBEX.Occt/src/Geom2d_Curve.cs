/*
 * Serves as the managed base for native 2D curve wrappers and chooses the most specific wrapper
 * for a raw curve pointer. CreateDowncasted tests the object with Module1.ajbs against a series of
 * descriptors. It hands bounded curves and conics to their own factories, builds line and
 * offset-curve wrappers directly, and falls back to a plain Geom2d_Curve wrapper when no test
 * passes. The default constructor cannot produce an object and always throws.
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
    public unsafe partial class Geom2d_Curve : Geom2d_Geometry
    {
        /// <summary>
        /// Lets derived wrappers pass an InitMode straight to the base without supplying a native
        /// pointer.
        /// </summary>
        public Geom2d_Curve(NativeInitTag.InitMode init) : base(init)
        {
        }

        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal unsafe Geom2d_Curve(global::Geom2d_Curve* nativeInstance) : base((global::Geom2d_Geometry*)nativeInstance)
        {
        }

        /// <summary>Default constructor; always fails because the native class is abstract.</summary>
        public Geom2d_Curve() : base(NativeInitTag.InitMode.Uninitialized)
        {
            // _issuccess is never set to true, so the finally block always disposes the partly
            // built base before the NotImplementedException reaches the caller.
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

        internal global::Geom2d_Curve* NativeInstance
        {
            get
            {
                return (global::Geom2d_Curve*) _NativeInstance;
            }
        }

        /// <summary>Creates C# wrapper out of native object, or <see langword="null"/> if pointer is <see langword="null"/>.</summary>
        /// <param name="instance">Native object.</param>
        /// <returns>Newly created C# wrapper; <see langword="null"/> if <paramref name="instance"/> is <see langword="null"/>.</returns>
        internal static new Geom2d_Curve? CreateDowncasted(global::Geom2d_Curve* instance)
        {
            if (instance == null)
            {
                return null;
            }

            // The checks run in this order and the first match wins. A match here defers to
            // Geom2d_BoundedCurve.CreateDowncasted, which repeats the same kind of test for its
            // own subclasses.
            if (Module1.ajbs((global::Standard_Transient*) instance, Module1.anri()))
            {
                return Geom2d_BoundedCurve.CreateDowncasted((global::Geom2d_BoundedCurve*) instance);
            }

            if (Module1.ajbs((global::Standard_Transient*) instance, Module1.anrh()))
            {
                return Geom2d_Conic.CreateDowncasted((global::Geom2d_Conic*) instance);
            }

            if (Module1.ajbs((global::Standard_Transient*) instance, Module1.anrg()))
            {
                return new Geom2d_Line((global::Geom2d_Line*) instance);
            }

            if (Module1.ajbs((global::Standard_Transient*) instance, Module1.anrf()))
            {
                return new Geom2d_OffsetCurve((global::Geom2d_OffsetCurve*) instance);
            }

            // No test matched, so the object is wrapped as a generic Geom2d_Curve rather than
            // rejected.
            return new Geom2d_Curve(instance);
        }
    }
}
