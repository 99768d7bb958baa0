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
    public unsafe partial class Geom2d_BoundedCurve : Geom2d_Curve
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal unsafe Geom2d_BoundedCurve(global::Geom2d_BoundedCurve* nativeInstance) : base((global::Geom2d_Curve*)nativeInstance)
        {
        }

        /// <summary>Default constructor; always fails because the native class is abstract.</summary>
        public Geom2d_BoundedCurve() : base(NativeInitTag.InitMode.Uninitialized)
        {
            // _issuccess is never set, so the finally block always disposes before the exception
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

        internal global::Geom2d_BoundedCurve* NativeInstance
        {
            get
            {
                return (global::Geom2d_BoundedCurve*) _NativeInstance;
            }
        }

        /// <summary>Creates C# wrapper out of native object, or <see langword="null"/> if pointer is <see langword="null"/>.</summary>
        /// <param name="instance">Native object.</param>
        /// <returns>Newly created C# wrapper; <see langword="null"/> if <paramref name="instance"/> is <see langword="null"/>.</returns>
        internal static new Geom2d_BoundedCurve? CreateDowncasted(global::Geom2d_BoundedCurve* instance)
        {
            if (instance == null)
            {
                return null;
            }

            // Each tested type is built directly. The first passing test wins, so an object that
            // would pass several tests gets the first matching type.
            if (Module1.ajbs((global::Standard_Transient*) instance, Module1.anre()))
            {
                return new Geom2d_BezierCurve((global::Geom2d_BezierCurve*) instance);
            }

            if (Module1.ajbs((global::Standard_Transient*) instance, Module1.anrd()))
            {
                return new Geom2d_BSplineCurve((global::Geom2d_BSplineCurve*) instance);
            }

            if (Module1.ajbs((global::Standard_Transient*) instance, Module1.anrc()))
            {
                return new Geom2d_TrimmedCurve((global::Geom2d_TrimmedCurve*) instance);
            }

            // No test matched, so the object is wrapped as the base bounded-curve type.
            return new Geom2d_BoundedCurve(instance);
        }
    }
}
