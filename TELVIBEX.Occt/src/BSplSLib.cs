/*
 * Exposes B-spline surface routines as static methods that take managed array wrappers for poles,
 * weights, knots, multiplicities, flat knots and cache arrays. Each method reads every wrapper's
 * NativeInstance and passes those pointers, with the scalar arguments, straight to a Module1 entry
 * point; the managed side computes and allocates nothing. Output arrays such as NewPoles or
 * CachePoles are passed the same way as inputs, so the caller must create and size them. Shorter
 * overloads fill in fixed values: Epsilon 0.0 for IsRational, Add true for InsertKnots, and null
 * weight pointers for PolesCoefficients.
 */
namespace TELVIBEX.Occt
{
    public sealed class BSplSLib : SplineHandleBase
    {
        /// <summary>
        /// Passes false for ownership, so disposing this wrapper leaves the native object alive.
        /// </summary>
        public unsafe BSplSLib(global::BSplSLib* nativeInstance) : base(nativeInstance, false)
        {
        }

        /// <summary>
        /// With ownNativeInstance true, Dispose or the finalizer lets SplineHandleBase free the
        /// native object.
        /// </summary>
        public unsafe BSplSLib(global::BSplSLib* nativeInstance, bool ownNativeInstance) : base(nativeInstance, ownNativeInstance)
        {
        }

        public unsafe global::BSplSLib* NativeInstance
        {
            get { return _NativeInstance; }
        }

        /// <summary>
        /// Every array argument is dereferenced through NativeInstance before the native call, so a
        /// null wrapper throws NullReferenceException here without reaching alyo. The same holds
        /// for every array parameter in the methods below.
        /// </summary>
        public static unsafe void Iso(double Param, bool IsU, TColgp_Array2OfPnt Poles,
            TColStd_Array2OfReal Weights, TColStd_Array1OfReal Knots, TColStd_Array1OfInteger Mults, int Degree, bool Periodic,
            TColgp_Array1OfPnt CPoles, TColStd_Array1OfReal CWeights)
        {
            Module1.alyo(Param, IsU, Poles.NativeInstance, Weights.NativeInstance, Knots.NativeInstance, Mults.NativeInstance, Degree, Periodic, CPoles.NativeInstance, CWeights.NativeInstance);
        }

        /// <summary>
        /// This overload and the one below share the name alyl. The native overload is picked by
        /// pointer type, weights or poles, and Last and UDirection are passed unchanged.
        /// </summary>
        public static unsafe void Reverse(TColStd_Array2OfReal Weights, int Last, bool UDirection)
        {
            Module1.alyl(Weights.NativeInstance, Last, UDirection);
        }

        public static unsafe void Reverse(TColgp_Array2OfPnt Poles, int Last, bool UDirection)
        {
            Module1.alyl(Poles.NativeInstance, Last, UDirection);
        }

        /// <summary>
        /// Same as the overload below, with Epsilon fixed at 0.0.
        /// </summary>
        public static unsafe bool IsRational(TColStd_Array2OfReal Weights, int I1, int I2, int J1, int J2)
        {
            return Module1.alyk(Weights.NativeInstance, I1, I2, J1, J2, 0.0);
        }

        public static unsafe bool IsRational(TColStd_Array2OfReal Weights, int I1, int I2, int J1, int J2, double Epsilon)
        {
            return Module1.alyk(Weights.NativeInstance, I1, I2, J1, J2, Epsilon);
        }

        /// <summary>
        /// The weighted form passes Weights to alyj. The overload below omits it and calls the alyj
        /// overload that takes no weights pointer.
        /// </summary>
        public static unsafe void SetPoles(TColgp_Array2OfPnt Poles, TColStd_Array2OfReal Weights, TColStd_Array1OfReal FP,
            bool UDirection)
        {
            Module1.alyj(Poles.NativeInstance, Weights.NativeInstance, FP.NativeInstance, UDirection);
        }

        public static unsafe void SetPoles(TColgp_Array2OfPnt Poles, TColStd_Array1OfReal FP, bool UDirection)
        {
            Module1.alyj(Poles.NativeInstance, FP.NativeInstance, UDirection);
        }

        /// <summary>
        /// Mirrors SetPoles with FP first. The weighted and unweighted forms reach different alyi
        /// overloads.
        /// </summary>
        public static unsafe void GetPoles(TColStd_Array1OfReal FP, TColgp_Array2OfPnt Poles,
            TColStd_Array2OfReal Weights, bool UDirection)
        {
            Module1.alyi(FP.NativeInstance, Poles.NativeInstance, Weights.NativeInstance, UDirection);
        }

        public static unsafe void GetPoles(TColStd_Array1OfReal FP, TColgp_Array2OfPnt Poles, bool UDirection)
        {
            Module1.alyi(FP.NativeInstance, Poles.NativeInstance, UDirection);
        }

        /// <summary>
        /// Forwards with Add set to true; use the overload below to pass false.
        /// </summary>
        public static unsafe void InsertKnots(bool UDirection, int Degree, bool Periodic, TColgp_Array2OfPnt Poles,
            TColStd_Array2OfReal Weights, TColStd_Array1OfReal Knots, TColStd_Array1OfInteger Mults,
            TColStd_Array1OfReal AddKnots, TColStd_Array1OfInteger AddMults, TColgp_Array2OfPnt NewPoles,
            TColStd_Array2OfReal NewWeights, TColStd_Array1OfReal NewKnots, TColStd_Array1OfInteger NewMults, double Epsilon)
        {
            Module1.alyg(UDirection, Degree, Periodic, Poles.NativeInstance, Weights.NativeInstance, Knots.NativeInstance, Mults.NativeInstance, AddKnots.NativeInstance, AddMults.NativeInstance, NewPoles.NativeInstance, NewWeights.NativeInstance, NewKnots.NativeInstance, NewMults.NativeInstance, Epsilon, true);
        }

        public static unsafe void InsertKnots(bool UDirection, int Degree, bool Periodic, TColgp_Array2OfPnt Poles,
            TColStd_Array2OfReal Weights, TColStd_Array1OfReal Knots, TColStd_Array1OfInteger Mults,
            TColStd_Array1OfReal AddKnots, TColStd_Array1OfInteger AddMults, TColgp_Array2OfPnt NewPoles,
            TColStd_Array2OfReal NewWeights, TColStd_Array1OfReal NewKnots, TColStd_Array1OfInteger NewMults, double Epsilon,
            bool Add)
        {
            Module1.alyg(UDirection, Degree, Periodic, Poles.NativeInstance, Weights.NativeInstance, Knots.NativeInstance, Mults.NativeInstance, AddKnots.NativeInstance, AddMults.NativeInstance, NewPoles.NativeInstance, NewWeights.NativeInstance, NewKnots.NativeInstance, NewMults.NativeInstance, Epsilon, Add);
        }

        /// <summary>
        /// Returns alyf's result directly. No check on Index, Mult or Tolerance is made on the
        /// managed side.
        /// </summary>
        public static unsafe bool RemoveKnot(bool UDirection, int Index, int Mult, int Degree, bool Periodic,
            TColgp_Array2OfPnt Poles, TColStd_Array2OfReal Weights, TColStd_Array1OfReal Knots, TColStd_Array1OfInteger Mults,
            TColgp_Array2OfPnt NewPoles, TColStd_Array2OfReal NewWeights, TColStd_Array1OfReal NewKnots, TColStd_Array1OfInteger NewMults,
            double Tolerance)
        {
            return Module1.alyf(UDirection, Index, Mult, Degree, Periodic, Poles.NativeInstance, Weights.NativeInstance, Knots.NativeInstance, Mults.NativeInstance, NewPoles.NativeInstance, NewWeights.NativeInstance, NewKnots.NativeInstance, NewMults.NativeInstance, Tolerance);
        }

        /// <summary>
        /// Degree and NewDegree are passed as given. Nothing here checks that NewDegree is at least
        /// Degree.
        /// </summary>
        public static unsafe void IncreaseDegree(bool UDirection, int Degree, int NewDegree, bool Periodic, TColgp_Array2OfPnt Poles,
            TColStd_Array2OfReal Weights, TColStd_Array1OfReal Knots, TColStd_Array1OfInteger Mults, TColgp_Array2OfPnt NewPoles,
            TColStd_Array2OfReal NewWeights, TColStd_Array1OfReal NewKnots, TColStd_Array1OfInteger NewMults)
        {
            Module1.alye(UDirection, Degree, NewDegree, Periodic, Poles.NativeInstance, Weights.NativeInstance, Knots.NativeInstance, Mults.NativeInstance, NewPoles.NativeInstance, NewWeights.NativeInstance, NewKnots.NativeInstance, NewMults.NativeInstance);
        }

        /// <summary>
        /// The argument order here puts Mults before Knots, and NewMults before NewKnots, unlike
        /// InsertKnots and RemoveKnot. Callers must match this order.
        /// </summary>
        public static unsafe void Unperiodize(bool UDirection, int Degree, TColStd_Array1OfInteger Mults,
            TColStd_Array1OfReal Knots, TColgp_Array2OfPnt Poles, TColStd_Array2OfReal Weights, TColStd_Array1OfInteger NewMults,
            TColStd_Array1OfReal NewKnots, TColgp_Array2OfPnt NewPoles, TColStd_Array2OfReal NewWeights)
        {
            Module1.alyd(UDirection, Degree, Mults.NativeInstance, Knots.NativeInstance, Poles.NativeInstance, Weights.NativeInstance, NewMults.NativeInstance, NewKnots.NativeInstance, NewPoles.NativeInstance, NewWeights.NativeInstance);
        }

        /// <summary>
        /// Always returns null; no array is created.
        /// </summary>
        public static TColStd_Array2OfReal NoWeights()
        {
            return null;
        }

        /// <summary>
        /// In this form the cache is a single TColStd_Array2OfReal. The overload below splits it
        /// into CachePoles and CacheWeights; both call alyc, which resolves by argument count and
        /// type.
        /// </summary>
        public unsafe static void BuildCache(double theU, double theV, double theUSpanDomain, double theVSpanDomain, bool theUPeriodic, bool theVPeriodic, int theUDegree, int theVDegree, int theUIndex, int theVIndex, TColStd_Array1OfReal theUFlatKnots, TColStd_Array1OfReal theVFlatKnots, TColgp_Array2OfPnt thePoles, TColStd_Array2OfReal theWeights, TColStd_Array2OfReal theCacheArray)
        {
            Module1.alyc(theU, theV, theUSpanDomain, theVSpanDomain, theUPeriodic, theVPeriodic, theUDegree, theVDegree, theUIndex, theVIndex, theUFlatKnots.NativeInstance, theVFlatKnots.NativeInstance, thePoles.NativeInstance, theWeights.NativeInstance, theCacheArray.NativeInstance);
        }

        public unsafe static void BuildCache(double U, double V, double USpanDomain, double VSpanDomain, bool UPeriodicFlag, bool VPeriodicFlag, int UDegree, int VDegree, int UIndex, int VIndex, TColStd_Array1OfReal UFlatKnots, TColStd_Array1OfReal VFlatKnots, TColgp_Array2OfPnt Poles, TColStd_Array2OfReal Weights, TColgp_Array2OfPnt CachePoles, TColStd_Array2OfReal CacheWeights)
        {
            Module1.alyc(U, V, USpanDomain, VSpanDomain, UPeriodicFlag, VPeriodicFlag, UDegree, VDegree, UIndex, VIndex, UFlatKnots.NativeInstance, VFlatKnots.NativeInstance, Poles.NativeInstance, Weights.NativeInstance, CachePoles.NativeInstance, CacheWeights.NativeInstance);
        }

        /// <summary>
        /// The weighted form passes all four arrays to shk in the order poles, weights, cache
        /// poles, cache weights.
        /// </summary>
        public unsafe static void PolesCoefficients(TColgp_Array2OfPnt Poles, TColStd_Array2OfReal Weights, TColgp_Array2OfPnt CachePoles, TColStd_Array2OfReal CacheWeights)
        {
            Module1.shk(Poles.NativeInstance, Weights.NativeInstance, CachePoles.NativeInstance, CacheWeights.NativeInstance);
        }

        /// <summary>
        /// The unweighted form reinterprets CachePoles as NativePoleArray* and gives shk null for
        /// both weight pointers.
        /// </summary>
        public unsafe static void PolesCoefficients(TColgp_Array2OfPnt Poles, TColgp_Array2OfPnt CachePoles)
        {
            NativePoleArray* __cachePolesPtr = (NativePoleArray*)CachePoles.NativeInstance;
            Module1.shk(Poles.NativeInstance, null, __cachePolesPtr, null);
        }
    }
}
