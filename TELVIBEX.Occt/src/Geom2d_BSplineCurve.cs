/*
 * Exposes a native two-dimensional B-spline curve object to managed code as a sealed wrapper in
 * the Geom2d_Geometry hierarchy. Each instance method casts the stored _NativeInstance pointer to
 * the curve type and forwards its arguments to one Module1 routine. It then calls GC.KeepAlive so
 * the wrapper stays reachable until that routine has returned. Shorter overloads fill in fixed
 * defaults before forwarding, and array arguments travel as the native pointers of their TColStd
 * or TColgp wrappers. Wrappers come from the internal constructor or from CreateDowncasted, which
 * maps a null pointer to null.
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
    public sealed unsafe partial class Geom2d_BSplineCurve : Geom2d_BoundedCurve
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal unsafe Geom2d_BSplineCurve(global::Geom2d_BSplineCurve* nativeInstance) : base((global::Geom2d_BoundedCurve*)nativeInstance)
        {
        }

        /// <summary>
        /// Typed view of the pointer held by the base wrapper. The cast is unchecked: it relies on
        /// the wrapper having been built from a Geom2d_BSplineCurve pointer, which both the
        /// constructor and CreateDowncasted require by their parameter type.
        /// </summary>
        internal global::Geom2d_BSplineCurve* NativeInstance
        {
            get
            {
                return (global::Geom2d_BSplineCurve*) _NativeInstance;
            }
        }

        public void IncreaseDegree(int32 Degree)
        {
            Module1.anql((global::Geom2d_BSplineCurve*) _NativeInstance, Degree);
            // This call must follow the native call. Without it the wrapper could become
            // unreachable as soon as _NativeInstance has been read, and the garbage collector
            // could then reclaim it while native code still works on the object.
            System.GC.KeepAlive(this);
        }

        public void IncreaseMultiplicity(int32 I1, int32 I2, int32 M)
        {
            // The range form passes I1, I2 and M unchanged. No index or multiplicity check happens
            // on the managed side before the values cross into native code.
            Module1.anqk((global::Geom2d_BSplineCurve*) _NativeInstance, I1, I2, M);
            System.GC.KeepAlive(this);
        }

        public void IncreaseMultiplicity(int32 Index, int32 M)
        {
            // Same Module1.anqk name as the range form, but the three-argument overload for a
            // single index.
            Module1.anqk((global::Geom2d_BSplineCurve*) _NativeInstance, Index, M);
            System.GC.KeepAlive(this);
        }

        public void IncrementMultiplicity(int32 I1, int32 I2, int32 M)
        {
            Module1.anqj((global::Geom2d_BSplineCurve*) _NativeInstance, I1, I2, M);
            System.GC.KeepAlive(this);
        }

        /// <inheritdoc cref="InsertKnot(double, int, double)"/>
        public void InsertKnot(double U)
        {
            // Defaults are M = 1 and a parametric tolerance of 0.0, so InsertKnot(0.5) forwards as
            // (0.5, 1, 0.0).
            Module1.anqi((global::Geom2d_BSplineCurve*) _NativeInstance, U, 1, 0.0);
            System.GC.KeepAlive(this);
        }

        /// <inheritdoc cref="InsertKnot(double, int, double)"/>
        public void InsertKnot(double U, int32 M)
        {
            // Only the tolerance is defaulted here, still 0.0.
            Module1.anqi((global::Geom2d_BSplineCurve*) _NativeInstance, U, M, 0.0);
            System.GC.KeepAlive(this);
        }

        public void InsertKnot(double U, int32 M, double ParametricTolerance)
        {
            Module1.anqi((global::Geom2d_BSplineCurve*) _NativeInstance, U, M, ParametricTolerance);
            System.GC.KeepAlive(this);
        }

        /// <inheritdoc cref="InsertKnots(TColStd_Array1OfReal, TColStd_Array1OfInteger, double, bool)"/>
        public void InsertKnots(TColStd_Array1OfReal Knots, TColStd_Array1OfInteger Mults)
        {
            // Defaults are tolerance 0.0 and Add = false. Knots and Mults must be non-null: their
            // NativeInstance is read before the call, so a null argument throws
            // NullReferenceException here, before any native code runs.
            Module1.anqh((global::Geom2d_BSplineCurve*) _NativeInstance, Knots.NativeInstance, Mults.NativeInstance, 0.0, false);
            System.GC.KeepAlive(this);
        }

        /// <inheritdoc cref="InsertKnots(TColStd_Array1OfReal, TColStd_Array1OfInteger, double, bool)"/>
        public void InsertKnots(TColStd_Array1OfReal Knots, TColStd_Array1OfInteger Mults, double ParametricTolerance)
        {
            // Only Add is defaulted, to false.
            Module1.anqh((global::Geom2d_BSplineCurve*) _NativeInstance, Knots.NativeInstance, Mults.NativeInstance, ParametricTolerance, false);
            System.GC.KeepAlive(this);
        }

        public void InsertKnots(TColStd_Array1OfReal Knots, TColStd_Array1OfInteger Mults, double ParametricTolerance, bool Add)
        {
            Module1.anqh((global::Geom2d_BSplineCurve*) _NativeInstance, Knots.NativeInstance, Mults.NativeInstance, ParametricTolerance, Add);
            System.GC.KeepAlive(this);
        }

        public bool RemoveKnot(int32 Index, int32 M, double Tolerance)
        {
            // Unlike most mutators in this class, the native result is captured, held across
            // KeepAlive and returned exactly as Module1.anqg reports it.
            bool result = Module1.anqg((global::Geom2d_BSplineCurve*) _NativeInstance, Index, M, Tolerance);
            System.GC.KeepAlive(this);
            return result;
        }

        public void RemovePole(int32 Index)
        {
            Module1.anqd((global::Geom2d_BSplineCurve*) _NativeInstance, Index);
            System.GC.KeepAlive(this);
        }

        /// <inheritdoc cref="Segment(double, double, double)"/>
        public void Segment(double U1, double U2)
        {
            // The two-argument form fixes the tolerance at 1E-09, so Segment(0.2, 0.8) forwards as
            // (0.2, 0.8, 1E-09).
            Module1.anqc((global::Geom2d_BSplineCurve*) _NativeInstance, U1, U2, 1E-09);
            System.GC.KeepAlive(this);
        }

        public void Segment(double U1, double U2, double theTolerance)
        {
            Module1.anqc((global::Geom2d_BSplineCurve*) _NativeInstance, U1, U2, theTolerance);
            System.GC.KeepAlive(this);
        }

        /// <inheritdoc cref="SetKnot(int, double, int)"/>
        public void SetKnot(int32 Index, double K)
        {
            // No multiplicity value is filled in here. This overload calls a separate
            // three-argument Module1.anqa rather than defaulting M.
            Module1.anqa((global::Geom2d_BSplineCurve*) _NativeInstance, Index, K);
            System.GC.KeepAlive(this);
        }

        public void SetKnot(int32 Index, double K, int32 M)
        {
            Module1.anqa((global::Geom2d_BSplineCurve*) _NativeInstance, Index, K, M);
            System.GC.KeepAlive(this);
        }

        public void SetKnots(TColStd_Array1OfReal K)
        {
            // K must be non-null, since its NativeInstance is read before the native call.
            Module1.anqb((global::Geom2d_BSplineCurve*) _NativeInstance, K.NativeInstance);
            System.GC.KeepAlive(this);
        }

        public void SetPeriodic()
        {
            Module1.anpy((global::Geom2d_BSplineCurve*) _NativeInstance);
            System.GC.KeepAlive(this);
        }

        public void SetOrigin(int32 Index)
        {
            Module1.anpx((global::Geom2d_BSplineCurve*) _NativeInstance, Index);
            System.GC.KeepAlive(this);
        }

        public void SetNotPeriodic()
        {
            Module1.anpw((global::Geom2d_BSplineCurve*) _NativeInstance);
            System.GC.KeepAlive(this);
        }

        public void SetWeight(int32 Index, double Weight)
        {
            Module1.anpu((global::Geom2d_BSplineCurve*) _NativeInstance, Index, Weight);
            System.GC.KeepAlive(this);
        }

        public bool IsG1(double theTf, double theTl, double theAngTol)
        {
            // The three doubles pass through unchanged, and the boolean comes straight back from
            // Module1.anpr.
            bool result = Module1.anpr((global::Geom2d_BSplineCurve*) _NativeInstance, theTf, theTl, theAngTol);
            System.GC.KeepAlive(this);
            return result;
        }

        public bool IsRational()
        {
            bool result = Module1.anpq((global::Geom2d_BSplineCurve*) _NativeInstance);
            System.GC.KeepAlive(this);
            return result;
        }

        public int32 Degree()
        {
            int32 result = Module1.anpp((global::Geom2d_BSplineCurve*) _NativeInstance);
            System.GC.KeepAlive(this);
            return result;
        }

        public int32 FirstUKnotIndex()
        {
            int32 result = Module1.anpi((global::Geom2d_BSplineCurve*) _NativeInstance);
            System.GC.KeepAlive(this);
            return result;
        }

        public double Knot(int32 Index)
        {
            double result = Module1.anph((global::Geom2d_BSplineCurve*) _NativeInstance, Index);
            System.GC.KeepAlive(this);
            return result;
        }

        public void Knots(TColStd_Array1OfReal K)
        {
            // No array is allocated here. The caller's K goes to Module1.anpg by pointer, so it
            // must already exist and be non-null.
            Module1.anpg((global::Geom2d_BSplineCurve*) _NativeInstance, K.NativeInstance);
            System.GC.KeepAlive(this);
        }

        public void KnotSequence(TColStd_Array1OfReal K)
        {
            Module1.anpf((global::Geom2d_BSplineCurve*) _NativeInstance, K.NativeInstance);
            System.GC.KeepAlive(this);
        }

        public GeomAbs_BSplKnotDistribution KnotDistribution()
        {
            // The native enum value is cast to the managed GeomAbs_BSplKnotDistribution by number,
            // so both enums must keep the same numeric values. A value with no managed counterpart
            // still casts without error and yields an unnamed enum value.
            global::GeomAbs_BSplKnotDistribution result = Module1.anpe((global::Geom2d_BSplineCurve*) _NativeInstance);
            System.GC.KeepAlive(this);
            return (GeomAbs_BSplKnotDistribution) result;
        }

        public int32 LastUKnotIndex()
        {
            int32 result = Module1.anpd((global::Geom2d_BSplineCurve*) _NativeInstance);
            System.GC.KeepAlive(this);
            return result;
        }

        public int32 Multiplicity(int32 Index)
        {
            int32 result = Module1.anpb((global::Geom2d_BSplineCurve*) _NativeInstance, Index);
            System.GC.KeepAlive(this);
            return result;
        }

        public void Multiplicities(TColStd_Array1OfInteger M)
        {
            // As with Knots, the caller supplies the array M, and a null M throws before the
            // native call.
            Module1.anpa((global::Geom2d_BSplineCurve*) _NativeInstance, M.NativeInstance);
            System.GC.KeepAlive(this);
        }

        public int32 NbKnots()
        {
            int32 result = Module1.anoz((global::Geom2d_BSplineCurve*) _NativeInstance);
            System.GC.KeepAlive(this);
            return result;
        }

        public int32 NbPoles()
        {
            int32 result = Module1.anoy((global::Geom2d_BSplineCurve*) _NativeInstance);
            System.GC.KeepAlive(this);
            return result;
        }

        public void Poles(TColgp_Array1OfPnt2d P)
        {
            // P is handed over by its native pointer, so it must be non-null and already
            // constructed by the caller.
            Module1.anow((global::Geom2d_BSplineCurve*) _NativeInstance, P.NativeInstance);
            System.GC.KeepAlive(this);
        }

        public double Weight(int32 Index)
        {
            double result = Module1.anov((global::Geom2d_BSplineCurve*) _NativeInstance, Index);
            System.GC.KeepAlive(this);
            return result;
        }

        public TColStd_Array1OfReal? Weights()
        {
            // Module1.anou returns a raw pointer. Null becomes a null result; any other pointer is
            // cast to NativeRealArrayHandle* and wrapped in a new TColStd_Array1OfReal. Because
            // each call creates a new wrapper, two calls never return the same managed object.
            global::NativeRealArray* refvalue = Module1.anou((global::Geom2d_BSplineCurve*) _NativeInstance);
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
            // Shares the Module1.anou name with the parameterless Weights, but this overload takes
            // the caller's array W and returns nothing.
            Module1.anou((global::Geom2d_BSplineCurve*) _NativeInstance, W.NativeInstance);
            System.GC.KeepAlive(this);
        }

        public static int MaxDegree()
        {
            // Static and instance-free, so no GC.KeepAlive is needed; the value comes straight
            // from Module1.anot.
            return Module1.anot();
        }

        /// <summary>Creates C# wrapper out of native object, or <see langword="null"/> if pointer is <see langword="null"/>.</summary>
        /// <param name="instance">Native object.</param>
        /// <returns>Newly created C# wrapper; <see langword="null"/> if <paramref name="instance"/> is <see langword="null"/>.</returns>
        internal static new Geom2d_BSplineCurve? CreateDowncasted(global::Geom2d_BSplineCurve* instance)
        {
            // A null pointer yields null rather than a wrapper around null. No further type test
            // follows, because the class is sealed and so the wrapper type is always
            // Geom2d_BSplineCurve.
            if (instance == null)
            {
                return null;
            }

            return new Geom2d_BSplineCurve(instance);
        }
    }
}
