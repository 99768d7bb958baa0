/*
 * Wraps a native two-dimensional Bezier curve object for managed callers. Each instance method
 * casts _NativeInstance to the curve type, forwards its arguments to a single Module1 routine, and
 * then calls GC.KeepAlive so the wrapper cannot be collected while that routine runs. There are no
 * defaulted overloads, and CreateDowncasted turns a null pointer into null.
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
    public sealed unsafe partial class Geom2d_BezierCurve : Geom2d_BoundedCurve
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal unsafe Geom2d_BezierCurve(global::Geom2d_BezierCurve* nativeInstance) : base((global::Geom2d_BoundedCurve*)nativeInstance)
        {
        }

        /// <summary>
        /// Unchecked cast of the base pointer; it is valid because every constructor path takes a
        /// Geom2d_BezierCurve pointer.
        /// </summary>
        internal global::Geom2d_BezierCurve* NativeInstance
        {
            get
            {
                return (global::Geom2d_BezierCurve*) _NativeInstance;
            }
        }

        public void Increase(int32 Degree)
        {
            Module1.anra((global::Geom2d_BezierCurve*) _NativeInstance, Degree);
            System.GC.KeepAlive(this);
        }

        public void RemovePole(int32 Index)
        {
            Module1.anqx((global::Geom2d_BezierCurve*) _NativeInstance, Index);
            System.GC.KeepAlive(this);
        }

        public void Segment(double U1, double U2)
        {
            // Only U1 and U2 are forwarded, so no tolerance value reaches Module1.anqw.
            Module1.anqw((global::Geom2d_BezierCurve*) _NativeInstance, U1, U2);
            System.GC.KeepAlive(this);
        }

        public void SetWeight(int32 Index, double Weight)
        {
            Module1.anqu((global::Geom2d_BezierCurve*) _NativeInstance, Index, Weight);
            System.GC.KeepAlive(this);
        }

        public bool IsRational()
        {
            bool result = Module1.anqt((global::Geom2d_BezierCurve*) _NativeInstance);
            System.GC.KeepAlive(this);
            return result;
        }

        public int32 Degree()
        {
            int32 result = Module1.anqs((global::Geom2d_BezierCurve*) _NativeInstance);
            System.GC.KeepAlive(this);
            return result;
        }

        public int32 NbPoles()
        {
            int32 result = Module1.anqr((global::Geom2d_BezierCurve*) _NativeInstance);
            System.GC.KeepAlive(this);
            return result;
        }

        public void Poles(TColgp_Array1OfPnt2d P)
        {
            // P must be non-null: its NativeInstance is read before Module1.twd runs.
            Module1.twd((global::Geom2d_BezierCurve*) _NativeInstance, P.NativeInstance);
            System.GC.KeepAlive(this);
        }

        public double Weight(int32 Index)
        {
            double result = Module1.anqp((global::Geom2d_BezierCurve*) _NativeInstance, Index);
            System.GC.KeepAlive(this);
            return result;
        }

        public TColStd_Array1OfReal? Weights()
        {
            // A null pointer from Module1.twa becomes a null result. Any other pointer is cast to
            // NativeRealArrayHandle* and wrapped in a new TColStd_Array1OfReal each time.
            global::NativeRealArray* refvalue = Module1.twa((global::Geom2d_BezierCurve*) _NativeInstance);
            System.GC.KeepAlive(this);
            TColStd_Array1OfReal? result;
            if (refvalue == null)
            {
                result = null;
            }
            else
            {
                result = new TColStd_Array1OfReal((NativeRealArrayHandle*)refvalue);
            }
            return result;
        }

        public void Weights(TColStd_Array1OfReal W)
        {
            // Same Module1.twa name as above, but the overload that takes the caller's array W and
            // returns nothing.
            Module1.twa((global::Geom2d_BezierCurve*) _NativeInstance, W.NativeInstance);
            System.GC.KeepAlive(this);
        }

        public static int32 MaxDegree()
        {
            // Static, with no instance pointer involved, so no KeepAlive call is needed.
            return Module1.anqo();
        }

        /// <summary>Creates C# wrapper out of native object, or <see langword="null"/> if pointer is <see langword="null"/>.</summary>
        /// <param name="instance">Native object.</param>
        /// <returns>Newly created C# wrapper; <see langword="null"/> if <paramref name="instance"/> is <see langword="null"/>.</returns>
        internal static new Geom2d_BezierCurve? CreateDowncasted(global::Geom2d_BezierCurve* instance)
        {
            // Null maps to null. The class is sealed, so no subtype test is made before wrapping.
            if (instance == null)
            {
                return null;
            }

            return new Geom2d_BezierCurve(instance);
        }
    }
}
