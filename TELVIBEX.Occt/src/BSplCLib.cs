using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Every operation is a static call into native Module1 functions. An instance only carries a
    /// native pointer through NativeHandle7, and static calls never touch that pointer.
    /// </summary>
    public sealed class BSplCLib : NativeHandle7
    {
        /// <summary>
        /// Constructor for when you want shared ownership semantics with GCWrapperHelper.
        /// Only use if the passed instance is from GCWrapperHelper.
        /// </summary>
        /// <param name="nativeInstance">Instance of BSplCLib.</param>
        public unsafe BSplCLib(global::BSplCLib* nativeInstance) : base(nativeInstance, false)
        {
        }

        /// <summary>
        /// Constructor for when you want exclusive ownership semantics with GCWrapperHelper.
        /// Only use if the passed instance is from GCWrapperHelper.
        /// </summary>
        /// <param name="nativeInstance">Instance of BSplCLib.</param>
        /// <param name="deleteOnDestruct">Whether to dispose the memory.</param>
        public unsafe BSplCLib(global::BSplCLib* nativeInstance, bool deleteOnDestruct) : base(nativeInstance, deleteOnDestruct)
        {
        }

        /// <summary>
        /// Exposes the native instance of BSplCLib.
        /// Should only be used for custom marshalling.
        /// </summary>
        public unsafe global::BSplCLib* NativeInstance
        {
            get
            {
                // This is the pointer held by the base class. Native memory behind it is released
                // or kept according to the ownership flag given to the base constructor.
                return _NativeInstance;
            }
        }

        /// <summary>
        /// Computes the index of the first  knot in the  <Knots>  <Mults> representation, having a  multiplicity less than  <Degree>.  In the BSpline  Knots is  viewed as  an infinite sequence (k-i) 
        /// </summary>
        public static unsafe int FirstUKnotIndex(int Degree, TColStd_Array1OfInteger Mults)
        {
            // Mults is read through its native array, so the index returned follows that array's
            // own lower bound, not zero-based C# indexing.
            int __ret = Module1.alxn(Degree, Mults.NativeInstance);
            return __ret;
        }

        /// <summary>
        /// Computes the index of the last  knot in the  <Knots>  <Mults> representation, having a multiplicity less than  <Degree>  In the BSpline  Knots is  viewed as  an infinite sequence (k+i)
        /// </summary>
        public static unsafe int LastUKnotIndex(int Degree, TColStd_Array1OfInteger Mults)
        {
            int __ret = Module1.alxm(Degree, Mults.NativeInstance);
            return __ret;
        }

        /// <summary>
        /// Computes the index of the flat knot correponding to the index of a knot in the sequence. Knots are repeated Mults(i) times.
        /// </summary>
        public static unsafe int FlatIndex(int Degree, int Index, TColStd_Array1OfInteger Mults, [MarshalAs(UnmanagedType.U1)] bool Periodic)
        {
            // Periodic changes how the first and last multiplicities count, so the same Index can
            // give a different flat index for a periodic curve.
            int __ret = Module1.alxl(Degree, Index, Mults.NativeInstance, Periodic);
            return __ret;
        }

        /// <summary>
        /// computes the maximum multiplicity between knots K1 and K2 included
        /// </summary>
        public static unsafe int MaxKnotMult(TColStd_Array1OfInteger Mults, int K1, int K2)
        {
            // K1 and K2 are both included. For Mults {3,1,2,3} with K1 = 2 and K2 = 3 the result
            // is 2.
            int __ret = Module1.alxj(Mults.NativeInstance, K1, K2);
            return __ret;
        }

        /// <summary>
        /// computes the minimum multiplcity between knots K1 and K2 included
        /// </summary>
        public static unsafe int MinKnotMult(TColStd_Array1OfInteger Mults, int K1, int K2)
        {
            int __ret = Module1.alxi(Mults.NativeInstance, K1, K2);
            return __ret;
        }

        /// <summary>
        /// Computes the number of poles of a bspline using the representation <Degree,Flat Knots> as a polynomial representation.  The number must be  positive or null.
        /// </summary>
        public static unsafe int NbPoles(int Degree, [MarshalAs(UnmanagedType.U1)] bool Periodic, TColStd_Array1OfInteger Mults)
        {
            // For a non-periodic curve the pole count is the sum of Mults minus Degree minus 1.
            // For Degree 3 and Mults {4,1,4} that is 9 - 3 - 1 = 5.
            int __ret = Module1.alxh(Degree, Periodic, Mults.NativeInstance);
            return __ret;
        }

        /// <summary>
        /// Computes the length of the  knot sequence corresponding to a knot set  K and a multiplicity set M or conversely the number of distinct knots given the knots sequence
        /// </summary>
        public static unsafe int KnotSequenceLength(TColStd_Array1OfInteger Mults, int Degree, [MarshalAs(UnmanagedType.U1)] bool Periodic)
        {
            // Use this to size KnotSeq before calling KnotSequence. For a non-periodic curve it is
            // the sum of Mults, so Mults {4,1,4} gives 9.
            int __ret = Module1.alxg(Mults.NativeInstance, Degree, Periodic);
            return __ret;
        }

        public static unsafe void KnotSequence(TColStd_Array1OfReal Knots, TColStd_Array1OfInteger Mults, int Degree, [MarshalAs(UnmanagedType.U1)] bool Periodic, TColStd_Array1OfReal KnotSeq)
        {
            // KnotSeq must already have the length KnotSequenceLength gives for the same Mults,
            // Degree and Periodic. The native call fills it in place.
            Module1.alxf(Knots.NativeInstance, Mults.NativeInstance, Degree, Periodic, KnotSeq.NativeInstance);
        }

        public static unsafe void KnotSequence(TColStd_Array1OfReal Knots, TColStd_Array1OfInteger Mults, TColStd_Array1OfReal KnotSeq)
        {
            // Without Degree and Periodic, this overload forwards Periodic as false. Note that
            // KnotSeq comes before the flag in this native signature.
            Module1.alxf(Knots.NativeInstance, Mults.NativeInstance, KnotSeq.NativeInstance, false);
        }

        public static unsafe void KnotSequence(TColStd_Array1OfReal Knots, TColStd_Array1OfInteger Mults, TColStd_Array1OfReal KnotSeq, [MarshalAs(UnmanagedType.U1)] bool Periodic)
        {
            Module1.alxf(Knots.NativeInstance, Mults.NativeInstance, KnotSeq.NativeInstance, Periodic);
        }

        /// <summary>
        /// Computes the length of the set of distinct knots.
        /// </summary>
        public static unsafe int KnotsLength(TColStd_Array1OfReal KnotSeq)
        {
            // Periodic is forwarded as false. A periodic sequence needs the two-argument overload
            // to get its count.
            int __ret = Module1.alxe(KnotSeq.NativeInstance, false);
            return __ret;
        }

        public static unsafe int KnotsLength(TColStd_Array1OfReal KnotSeq, [MarshalAs(UnmanagedType.U1)] bool Periodic)
        {
            int __ret = Module1.alxe(KnotSeq.NativeInstance, Periodic);
            return __ret;
        }

        /// <summary>
        /// Computes the set of  distinct knots and  their multiplicities corresponding to a knot sequence.  The lengths of arrays Knots and Mults are known   by calling the method  KnotsLength.
        /// </summary>
        public static unsafe void Knots(TColStd_Array1OfReal KnotSeq, TColStd_Array1OfReal Knots, TColStd_Array1OfInteger Mults)
        {
            // Knots and Mults must first be sized with KnotsLength on the same KnotSeq. For
            // KnotSeq {0,0,0,1,2,2,2} that is 3 entries, filled with Knots {0,1,2} and Mults
            // {3,1,3}.
            Module1.alxd(KnotSeq.NativeInstance, Knots.NativeInstance, Mults.NativeInstance, false);
        }

        public static unsafe void Knots(TColStd_Array1OfReal KnotSeq, TColStd_Array1OfReal Knots, TColStd_Array1OfInteger Mults, [MarshalAs(UnmanagedType.U1)] bool Periodic)
        {
            Module1.alxd(KnotSeq.NativeInstance, Knots.NativeInstance, Mults.NativeInstance, Periodic);
        }

        /// <summary>
        /// Returns the distribution of the knots between the knot FromK1 and the knot ToK2.
        /// </summary>
        public static unsafe BSplCLib_KnotDistribution KnotForm(TColStd_Array1OfReal Knots, int FromK1, int ToK2)
        {
            // The native result is cast by integer value, so BSplCLib_KnotDistribution must keep
            // the same numbering as the native enumeration.
            var __ret = (BSplCLib_KnotDistribution)Module1.alxc(Knots.NativeInstance, FromK1, ToK2);
            return __ret;
        }

        /// <summary>
        /// Returns the distribution of the multiplicities between the knot FromK1 and the knot ToK2.
        /// </summary>
        public static unsafe BSplCLib_MultDistribution MultForm(TColStd_Array1OfInteger Mults, int FromK1, int ToK2)
        {
            // This is cast by value like KnotForm, so BSplCLib_MultDistribution members must keep
            // their native numbering.
            var __ret = (BSplCLib_MultDistribution)Module1.alxb(Mults.NativeInstance, FromK1, ToK2);
            return __ret;
        }

        /// <summary>
        /// Reparametrize a BSpline Curve to [<U1>, <U2>] parameters:  <U1> new first knot value <U2> new last knot value .  Knots (out): result of reparametrization.
        /// </summary>
        public static unsafe void Reparametrize(double U1, double U2, TColStd_Array1OfReal Knots)
        {
            // The map is linear from the current end knots onto [U1, U2], so spacing ratios are
            // kept. Knots {0,1,3} mapped to [0,6] become {0,2,6}.
            Module1.alwz(U1, U2, Knots.NativeInstance);
        }

        /// <summary>
        /// Reverses an array of weights.
        /// </summary>
        public static unsafe void Reverse(TColStd_Array1OfReal Weights, int Last)
        {
            // Last is forwarded unchanged. Weights and poles of one curve should be reversed with
            // the same Last so they stay paired.
            Module1.alwy(Weights.NativeInstance, Last);
        }

        /// <summary>
        /// Reverses a sequence   of     poles:     [First    and      Last] are     the     current  bounds  in the  bspline.  ( First and Last may happen to be replaced by  Last  and First  if the bspline is periodic)..
        /// </summary>
        public static unsafe void Reverse(TColgp_Array1OfPnt2d Poles, int Last)
        {
            Module1.alwy(Poles.NativeInstance, Last);
        }

        public static unsafe void Reverse(TColgp_Array1OfPnt Poles, int Last)
        {
            Module1.alwy(Poles.NativeInstance, Last);
        }

        /// <summary>
        /// reverses the array of <Mults> normalized to  the bounds of the BSpline curve
        /// </summary>
        public static unsafe void Reverse(TColStd_Array1OfInteger Mults)
        {
            // Only the order changes, so Mults must be reversed together with Knots. Otherwise
            // each multiplicity would sit beside the wrong knot.
            Module1.alwy(Mults.NativeInstance);
        }

        /// <summary>
        /// Reverses the array of <Knots> normalized to the bounds of the BSpline curve.
        /// </summary>
        public static unsafe void Reverse(TColStd_Array1OfReal Knots)
        {
            // Each knot becomes first + last - knot, in reversed order. Knots {0,1,3} become
            // {0,2,3}, which keeps the same parameter range.
            Module1.alwy(Knots.NativeInstance);
        }

        /// <summary>
        /// Check the rationality of a set  of weights.  <Epsilon> is used to test if the weights  differ from 1.  <I1> and <I2> are the lower and upper bounds  of the weights array.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]

        public static unsafe bool IsRational(TColStd_Array1OfReal Weights, int I1, int I2)
        {
            // This overload forwards Epsilon as 0. I1 and I2 are bounds within the weights array,
            // not a count.
            bool __ret = Module1.alwx(Weights.NativeInstance, I1, I2, 0);
            return __ret;
        }

        /// <summary>
        /// See the description about the method above.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]

        public static unsafe bool IsRational(TColStd_Array1OfReal Weights, int I1, int I2, double Epsilon)
        {
            bool __ret = Module1.alwx(Weights.NativeInstance, I1, I2, Epsilon);
            return __ret;
        }

        public static int MaxDegree()
        {
            // The value is a constant returned without a native call, so it is fixed at build time
            // in this wrapper.
            int __ret = 25;
            return __ret;
        }

        /// <summary>
        /// null-able checkers
        /// </summary>
        public static TColStd_Array1OfReal NoWeights()
        {
            // This always returns null, not an empty array, so a test for absence has to be a null
            // check.
            return null;
        }

        public static TColStd_Array1OfInteger NoMults()
        {
            // Like NoWeights, this always returns null.
            return null;
        }

        /// <summary>
        /// Computes the index of the pole corresponding to the knot Index in a Bspline having the knot representation: Degree, Knots, Mults  The Index must be between Index(first) and Index(last) of the curve.
        /// </summary>
        public static unsafe int PoleIndex(int Degree, int Index, [MarshalAs(UnmanagedType.U1)] bool Periodic, TColStd_Array1OfInteger Mults)
        {
            // Index has to lie between the first and last knot index of the curve, as found by
            // FirstUKnotIndex and LastUKnotIndex.
            int __ret = Module1.alwr(Degree, Index, Periodic, Mults.NativeInstance);
            return __ret;
        }

        /// <summary>
        /// Computes the index of the pole in the triangular array of poles.
        /// </summary>
        public static int BoorIndex(int Index, int Length, int Depth)
        {
            // This overload takes no native arrays, so it is plain integer arithmetic forwarded as
            // is.
            return Module1.alwo(Index, Length, Depth);
        }

        /// <summary>
        /// Discrete knot insertion  of knots with multiplicity.  The array of knots to  insert   is an   increasing sequence  of REAL (not necessarily  distinct) satisfying:
        ///   Knots(Knots.Lower)       > FlatKnots(1)
        /// and
        ///   Knots(Knots.Upper)   < FlatKnots(FlatKnots.Upper)
        /// if  (Before)
        ///     FlatKnots(0) > Knots(Knots.Lower)
        /// if  (After)
        ///     FlatKnots(FlatKnots.Upper+1)   < Knots(Knots.Upper)
        /// The sequence of Knots to insert can contain knot of the  bspline. In this case   the multiplicity of the knot  in < Knots> will be added to the current multiplicity in the bspline.
        /// </summary>
        public static unsafe void InsertKnots(int Degree, [MarshalAs(UnmanagedType.U1)] bool Periodic, TColgp_Array1OfPnt2d Poles, TColStd_Array1OfReal Weights, TColStd_Array1OfReal Knots, TColStd_Array1OfInteger Mults, TColStd_Array1OfReal AddKnots, TColStd_Array1OfInteger AddMults, TColgp_Array1OfPnt2d NewPoles, TColStd_Array1OfReal NewWeights, TColStd_Array1OfReal NewKnots, TColStd_Array1OfInteger NewMults, double Epsilon)
        {
            // This overload forwards Add as true, so a knot in AddKnots that is already in Knots
            // has its multiplicity added. Epsilon decides when two knot values count as the same
            // knot.
            Module1.alwl(Degree, Periodic, Poles.NativeInstance, Weights.NativeInstance, Knots.NativeInstance, Mults.NativeInstance, AddKnots.NativeInstance, AddMults.NativeInstance, NewPoles.NativeInstance, NewWeights.NativeInstance, NewKnots.NativeInstance, NewMults.NativeInstance, Epsilon, true);
        }

        public static unsafe void InsertKnots(int Degree, [MarshalAs(UnmanagedType.U1)] bool Periodic, TColgp_Array1OfPnt2d Poles, TColStd_Array1OfReal Weights, TColStd_Array1OfReal Knots, TColStd_Array1OfInteger Mults, TColStd_Array1OfReal AddKnots, TColStd_Array1OfInteger AddMults, TColgp_Array1OfPnt2d NewPoles, TColStd_Array1OfReal NewWeights, TColStd_Array1OfReal NewKnots, TColStd_Array1OfInteger NewMults, double Epsilon, [MarshalAs(UnmanagedType.U1)] bool Add)
        {
            // With Add passed explicitly, the caller chooses how multiplicities of coinciding
            // knots combine. All New arrays must already be sized for the result.
            Module1.alwl(Degree, Periodic, Poles.NativeInstance, Weights.NativeInstance, Knots.NativeInstance, Mults.NativeInstance, AddKnots.NativeInstance, AddMults.NativeInstance, NewPoles.NativeInstance, NewWeights.NativeInstance, NewKnots.NativeInstance, NewMults.NativeInstance, Epsilon, Add);
        }

        public static unsafe void InsertKnots(int Degree, [MarshalAs(UnmanagedType.U1)] bool Periodic, TColgp_Array1OfPnt Poles, TColStd_Array1OfReal Weights, TColStd_Array1OfReal Knots, TColStd_Array1OfInteger Mults, TColStd_Array1OfReal AddKnots, TColStd_Array1OfInteger AddMults, TColgp_Array1OfPnt NewPoles, TColStd_Array1OfReal NewWeights, TColStd_Array1OfReal NewKnots, TColStd_Array1OfInteger NewMults, double Epsilon)
        {
            Module1.alwl(Degree, Periodic, Poles.NativeInstance, Weights.NativeInstance, Knots.NativeInstance, Mults.NativeInstance, AddKnots.NativeInstance, AddMults.NativeInstance, NewPoles.NativeInstance, NewWeights.NativeInstance, NewKnots.NativeInstance, NewMults.NativeInstance, Epsilon, true);
        }

        public static unsafe void InsertKnots(int Degree, [MarshalAs(UnmanagedType.U1)] bool Periodic, TColgp_Array1OfPnt Poles, TColStd_Array1OfReal Weights, TColStd_Array1OfReal Knots, TColStd_Array1OfInteger Mults, TColStd_Array1OfReal AddKnots, TColStd_Array1OfInteger AddMults, TColgp_Array1OfPnt NewPoles, TColStd_Array1OfReal NewWeights, TColStd_Array1OfReal NewKnots, TColStd_Array1OfInteger NewMults, double Epsilon, [MarshalAs(UnmanagedType.U1)] bool Add)
        {
            Module1.alwl(Degree, Periodic, Poles.NativeInstance, Weights.NativeInstance, Knots.NativeInstance, Mults.NativeInstance, AddKnots.NativeInstance, AddMults.NativeInstance, NewPoles.NativeInstance, NewWeights.NativeInstance, NewKnots.NativeInstance, NewMults.NativeInstance, Epsilon, Add);
        }

        public static unsafe void InsertKnots(int Degree, [MarshalAs(UnmanagedType.U1)] bool Periodic, int Dimension, TColStd_Array1OfReal Poles, TColStd_Array1OfReal Knots, TColStd_Array1OfInteger Mults, TColStd_Array1OfReal AddKnots, TColStd_Array1OfInteger AddMults, TColStd_Array1OfReal NewPoles, TColStd_Array1OfReal NewKnots, TColStd_Array1OfInteger NewMults, double Epsilon)
        {
            // In the flat-array form, Dimension is the number of reals per pole, so Poles.Length
            // should be Dimension times the pole count.
            Module1.alwl(Degree, Periodic, Dimension, Poles.NativeInstance, Knots.NativeInstance, Mults.NativeInstance, AddKnots.NativeInstance, AddMults.NativeInstance, NewPoles.NativeInstance, NewKnots.NativeInstance, NewMults.NativeInstance, Epsilon, true);
        }

        public static unsafe void InsertKnots(int Degree, [MarshalAs(UnmanagedType.U1)] bool Periodic, int Dimension, TColStd_Array1OfReal Poles, TColStd_Array1OfReal Knots, TColStd_Array1OfInteger Mults, TColStd_Array1OfReal AddKnots, TColStd_Array1OfInteger AddMults, TColStd_Array1OfReal NewPoles, TColStd_Array1OfReal NewKnots, TColStd_Array1OfInteger NewMults, double Epsilon, [MarshalAs(UnmanagedType.U1)] bool Add)
        {
            Module1.alwl(Degree, Periodic, Dimension, Poles.NativeInstance, Knots.NativeInstance, Mults.NativeInstance, AddKnots.NativeInstance, AddMults.NativeInstance, NewPoles.NativeInstance, NewKnots.NativeInstance, NewMults.NativeInstance, Epsilon, Add);
        }

        /// <summary>
        /// Inserts a knot in a BSpline curve.  This method assumes that enough room  as been made in the arrays. Poles, Weights, Knots , Mults.   The parameter index is the index in the  FlatKnots of the new pole.
        /// </summary>
        public static unsafe void InsertKnot(int UIndex, double U, int UMult, int Degree, [MarshalAs(UnmanagedType.U1)] bool Periodic, TColgp_Array1OfPnt2d Poles, TColStd_Array1OfReal Weights, TColStd_Array1OfReal Knots, TColStd_Array1OfInteger Mults, TColgp_Array1OfPnt2d NewPoles, TColStd_Array1OfReal NewWeights)
        {
            // Nothing here grows arrays. NewPoles and NewWeights must already have room for UMult
            // more poles, and UIndex is a flat-knot index rather than a distinct-knot index.
            Module1.alwk(UIndex, U, UMult, Degree, Periodic, Poles.NativeInstance, Weights.NativeInstance, Knots.NativeInstance, Mults.NativeInstance, NewPoles.NativeInstance, NewWeights.NativeInstance);
        }

        public static unsafe void InsertKnot(int UIndex, double U, int UMult, int Degree, [MarshalAs(UnmanagedType.U1)] bool Periodic, TColgp_Array1OfPnt Poles, TColStd_Array1OfReal Weights, TColStd_Array1OfReal Knots, TColStd_Array1OfInteger Mults, TColgp_Array1OfPnt NewPoles, TColStd_Array1OfReal NewWeights)
        {
            Module1.alwk(UIndex, U, UMult, Degree, Periodic, Poles.NativeInstance, Weights.NativeInstance, Knots.NativeInstance, Mults.NativeInstance, NewPoles.NativeInstance, NewWeights.NativeInstance);
        }

        /// <summary>
        /// Raises  the multiplicity of knot <index> to <mult>. <NewPoles> and <NewWeights> must be dimensionned to Poles.Lenght + Mult - Mults(Index)
        /// </summary>
        public static unsafe void RaiseMultiplicity(int KnotIndex, int Mult, int Degree, [MarshalAs(UnmanagedType.U1)] bool Periodic, TColgp_Array1OfPnt2d Poles, TColStd_Array1OfReal Weights, TColStd_Array1OfReal Knots, TColStd_Array1OfInteger Mults, TColgp_Array1OfPnt2d NewPoles, TColStd_Array1OfReal NewWeights)
        {
            // With 5 poles and knot KnotIndex at multiplicity 1, raising Mult to 3 needs NewPoles
            // and NewWeights of length 5 + 3 - 1 = 7.
            Module1.alwj(KnotIndex, Mult, Degree, Periodic, Poles.NativeInstance, Weights.NativeInstance, Knots.NativeInstance, Mults.NativeInstance, NewPoles.NativeInstance, NewWeights.NativeInstance);
        }

        public static unsafe void RaiseMultiplicity(int KnotIndex, int Mult, int Degree, [MarshalAs(UnmanagedType.U1)] bool Periodic, TColgp_Array1OfPnt Poles, TColStd_Array1OfReal Weights, TColStd_Array1OfReal Knots, TColStd_Array1OfInteger Mults, TColgp_Array1OfPnt NewPoles, TColStd_Array1OfReal NewWeights)
        {
            Module1.alwj(KnotIndex, Mult, Degree, Periodic, Poles.NativeInstance, Weights.NativeInstance, Knots.NativeInstance, Mults.NativeInstance, NewPoles.NativeInstance, NewWeights.NativeInstance);
        }

        /// <summary>
        /// Removes a multiple knot at index <index> with <mult> multiplicity.. If <Poles> is dimensionned 1 to np, result poles go from 1 to np - mult.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]

        public static unsafe bool RemoveKnot(int Index, int Mult, int Degree, [MarshalAs(UnmanagedType.U1)] bool Periodic, TColgp_Array1OfPnt2d Poles, TColStd_Array1OfReal Weights, TColStd_Array1OfReal Knots, TColStd_Array1OfInteger Mults, TColgp_Array1OfPnt2d NewPoles, TColStd_Array1OfReal NewWeights, TColStd_Array1OfReal NewKnots, TColStd_Array1OfInteger NewMults, double Tolerance)
        {
            // A false result means the knot could not be removed within Tolerance. With np = 7 and
            // Mult = 2, NewPoles needs 5 entries.
            bool __ret = Module1.alwi(Index, Mult, Degree, Periodic, Poles.NativeInstance, Weights.NativeInstance, Knots.NativeInstance, Mults.NativeInstance, NewPoles.NativeInstance, NewWeights.NativeInstance, NewKnots.NativeInstance, NewMults.NativeInstance, Tolerance);
            return __ret;
        }

        /// <summary>
        /// The bool is marked as one byte so the managed result matches a C++ bool.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]

        public static unsafe bool RemoveKnot(int Index, int Mult, int Degree, [MarshalAs(UnmanagedType.U1)] bool Periodic, TColgp_Array1OfPnt Poles, TColStd_Array1OfReal Weights, TColStd_Array1OfReal Knots, TColStd_Array1OfInteger Mults, TColgp_Array1OfPnt NewPoles, TColStd_Array1OfReal NewWeights, TColStd_Array1OfReal NewKnots, TColStd_Array1OfInteger NewMults, double Tolerance)
        {
            bool __ret = Module1.alwi(Index, Mult, Degree, Periodic, Poles.NativeInstance, Weights.NativeInstance, Knots.NativeInstance, Mults.NativeInstance, NewPoles.NativeInstance, NewWeights.NativeInstance, NewKnots.NativeInstance, NewMults.NativeInstance, Tolerance);
            return __ret;
        }

        /// <summary>
        /// This uses the same one-byte bool result as the other RemoveKnot overloads.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]

        public static unsafe bool RemoveKnot(int Index, int Mult, int Degree, [MarshalAs(UnmanagedType.U1)] bool Periodic, int Dimension, TColStd_Array1OfReal Poles, TColStd_Array1OfReal Knots, TColStd_Array1OfInteger Mults, TColStd_Array1OfReal NewPoles, TColStd_Array1OfReal NewKnots, TColStd_Array1OfInteger NewMults, double Tolerance)
        {
            // Poles here are packed reals, Dimension per pole. NewPoles shrinks by Mult times
            // Dimension reals.
            bool __ret = Module1.alwi(Index, Mult, Degree, Periodic, Dimension, Poles.NativeInstance, Knots.NativeInstance, Mults.NativeInstance, NewPoles.NativeInstance, NewKnots.NativeInstance, NewMults.NativeInstance, Tolerance);
            return __ret;
        }

        /// <summary>
        /// if <Degree> = <NewDegree> returns  <Mults.Length + 2 else returns <Distinct Knots number> + 2.
        /// </summary>
        public static unsafe int IncreaseDegreeCountKnots(int Degree, int NewDegree, [MarshalAs(UnmanagedType.U1)] bool Periodic, TColStd_Array1OfInteger Mults)
        {
            // Call this before the full IncreaseDegree overloads, to size NewKnots and NewMults.
            int __ret = Module1.alwh(Degree, NewDegree, Periodic, Mults.NativeInstance);
            return __ret;
        }

        /// <summary>
        /// Raise the degree of the BSpline curve to <NewDegree>. 
        /// Params:
        ///     theNewPoles – "New Curve Poles (size = Poles.Length + 2)"
        ///     theNewWeights – "New Curve Weights (size  = Poles.Length + 2)"
        /// </summary>
        public static unsafe void IncreaseDegree(int theNewDegree, TColgp_Array1OfPnt2d thePoles, TColStd_Array1OfReal theWeights, TColgp_Array1OfPnt2d theNewPoles, TColStd_Array1OfReal theNewWeights)
        {
            // This overload has no knot arrays and is forwarded straight to the native call.
            // NewPoles and NewWeights must be sized by the caller.
            Module1.alwg(theNewDegree, thePoles.NativeInstance, theWeights.NativeInstance, theNewPoles.NativeInstance, theNewWeights.NativeInstance);
        }

        /// <summary>
        /// Raise the degree of the BSpline curve to <NewDegree>. 
        /// Params:
        ///     NewPoles – "New Curve Poles (size  = Poles.Length + 2)"
        ///     NewWeights – "New Curve Weights (size  = Poles.Length + 2)"
        /// </summary>
        public static unsafe void IncreaseDegree(int NewDegree, TColgp_Array1OfPnt Poles, TColStd_Array1OfReal Weights, TColgp_Array1OfPnt NewPoles, TColStd_Array1OfReal NewWeights)
        {
            Module1.alwg(NewDegree, Poles.NativeInstance, Weights.NativeInstance, NewPoles.NativeInstance, NewWeights.NativeInstance);
        }

        /// <summary>
        /// Raises the degree of a BSpline to <NewDegree> if <NewDegree> = Degree the arrays are unchanged. <Poles> and <NewPoles> can have the same bounds. This is not checked. The Length of the arrays Knots and Mults otherwise is:
        ///      Mults.Length + 2.0.  The length of the arrays Poles, Weights, PLustKnots and PMults  otherwise is:  <Poles Length> + 2  where  <Poles Length> stands for the length of the simple polynome case
        /// </summary>
        public static unsafe void IncreaseDegree(int Degree, int NewDegree, [MarshalAs(UnmanagedType.U1)] bool Periodic, TColgp_Array1OfPnt2d Poles, TColStd_Array1OfReal Weights, TColStd_Array1OfReal Knots, TColStd_Array1OfInteger Mults, TColgp_Array1OfPnt2d NewPoles, TColStd_Array1OfReal NewWeights, TColStd_Array1OfReal NewKnots, TColStd_Array1OfInteger NewMults)
        {
            // When NewDegree equals Degree the arrays are left unchanged. Poles and NewPoles are
            // not checked against each other, so sizes are the caller's responsibility.
            Module1.alwg(Degree, NewDegree, Periodic, Poles.NativeInstance, Weights.NativeInstance, Knots.NativeInstance, Mults.NativeInstance, NewPoles.NativeInstance, NewWeights.NativeInstance, NewKnots.NativeInstance, NewMults.NativeInstance);
        }

        public static unsafe void IncreaseDegree(int Degree, int NewDegree, [MarshalAs(UnmanagedType.U1)] bool Periodic, TColgp_Array1OfPnt Poles, TColStd_Array1OfReal Weights, TColStd_Array1OfReal Knots, TColStd_Array1OfInteger Mults, TColgp_Array1OfPnt NewPoles, TColStd_Array1OfReal NewWeights, TColStd_Array1OfReal NewKnots, TColStd_Array1OfInteger NewMults)
        {
            Module1.alwg(Degree, NewDegree, Periodic, Poles.NativeInstance, Weights.NativeInstance, Knots.NativeInstance, Mults.NativeInstance, NewPoles.NativeInstance, NewWeights.NativeInstance, NewKnots.NativeInstance, NewMults.NativeInstance);
        }

        public static unsafe void IncreaseDegree(int Degree, int NewDegree, [MarshalAs(UnmanagedType.U1)] bool Periodic, int Dimension, TColStd_Array1OfReal Poles, TColStd_Array1OfReal Knots, TColStd_Array1OfInteger Mults, TColStd_Array1OfReal NewPoles, TColStd_Array1OfReal NewKnots, TColStd_Array1OfInteger NewMults)
        {
            // Poles and NewPoles are packed, Dimension reals per pole, so both lengths must be
            // multiples of Dimension.
            Module1.alwg(Degree, NewDegree, Periodic, Dimension, Poles.NativeInstance, Knots.NativeInstance, Mults.NativeInstance, NewPoles.NativeInstance, NewKnots.NativeInstance, NewMults.NativeInstance);
        }

        /// <summary>
        /// Converts a periodic BSpline into a non-periodic one.
        /// </summary>
        public static unsafe void Unperiodize(int Degree, TColStd_Array1OfInteger Mults, TColStd_Array1OfReal Knots, TColgp_Array1OfPnt2d Poles, TColStd_Array1OfReal Weights, TColStd_Array1OfInteger NewMults, TColStd_Array1OfReal NewKnots, TColgp_Array1OfPnt2d NewPoles, TColStd_Array1OfReal NewWeights)
        {
            // The input is taken as periodic, and there is no Periodic flag. New arrays must be
            // sized for the non-periodic form before the call.
            Module1.alwe(Degree, Mults.NativeInstance, Knots.NativeInstance, Poles.NativeInstance, Weights.NativeInstance, NewMults.NativeInstance, NewKnots.NativeInstance, NewPoles.NativeInstance, NewWeights.NativeInstance);
        }

        public static unsafe void Unperiodize(int Degree, TColStd_Array1OfInteger Mults, TColStd_Array1OfReal Knots, TColgp_Array1OfPnt Poles, TColStd_Array1OfReal Weights, TColStd_Array1OfInteger NewMults, TColStd_Array1OfReal NewKnots, TColgp_Array1OfPnt NewPoles, TColStd_Array1OfReal NewWeights)
        {
            Module1.alwe(Degree, Mults.NativeInstance, Knots.NativeInstance, Poles.NativeInstance, Weights.NativeInstance, NewMults.NativeInstance, NewKnots.NativeInstance, NewPoles.NativeInstance, NewWeights.NativeInstance);
        }

        public static unsafe void Unperiodize(int Degree, int Dimension, TColStd_Array1OfInteger Mults, TColStd_Array1OfReal Knots, TColStd_Array1OfReal Poles, TColStd_Array1OfInteger NewMults, TColStd_Array1OfReal NewKnots, TColStd_Array1OfReal NewPoles)
        {
            // This packed form has no weights, so a rational curve has to be handled through the
            // point overloads instead.
            Module1.alwe(Degree, Dimension, Mults.NativeInstance, Knots.NativeInstance, Poles.NativeInstance, NewMults.NativeInstance, NewKnots.NativeInstance, NewPoles.NativeInstance);
        }

        /// <summary>
        /// Trims a BSpline curve between <U1> and <U2>.   Parametrization is not changed . New arrays of Poles, Weights, Knots, Mults are created so that the trimmed curve has the following form:
        ///
        ///     <Degree> , <NewPoles> [Lower..Upper] 
        ///                    <NewWeights> [Lower..Upper] 
        ///                    <NewKnots>  [1..n]
        ///                    <NewMults>  [1..n] 
        ///                    <Periodic> 
        ///
        /// such that  Knots(1) <= U1   U2<= Knots(n)  The Knots(1) and Knots(n)  have a  multiplicoity of  Degree.
        /// </summary>
        public static unsafe void Trimming(int Degree, [MarshalAs(UnmanagedType.U1)] bool Periodic, TColStd_Array1OfReal Knots, TColStd_Array1OfInteger Mults, TColgp_Array1OfPnt2d Poles, TColStd_Array1OfReal Weights, double U1, double U2, TColStd_Array1OfReal NewKnots, TColStd_Array1OfInteger NewMults, TColgp_Array1OfPnt2d NewPoles, TColStd_Array1OfReal NewWeights)
        {
            // Parameters are not changed, so U1 and U2 are values on the existing knot scale, not
            // on a [0,1] range.
            Module1.alwc(Degree, Periodic, Knots.NativeInstance, Mults.NativeInstance, Poles.NativeInstance, Weights.NativeInstance, U1, U2, NewKnots.NativeInstance, NewMults.NativeInstance, NewPoles.NativeInstance, NewWeights.NativeInstance);
        }

        public static unsafe void Trimming(int Degree, [MarshalAs(UnmanagedType.U1)] bool Periodic, TColStd_Array1OfReal Knots, TColStd_Array1OfInteger Mults, TColgp_Array1OfPnt Poles, TColStd_Array1OfReal Weights, double U1, double U2, TColStd_Array1OfReal NewKnots, TColStd_Array1OfInteger NewMults, TColgp_Array1OfPnt NewPoles, TColStd_Array1OfReal NewWeights)
        {
            Module1.alwc(Degree, Periodic, Knots.NativeInstance, Mults.NativeInstance, Poles.NativeInstance, Weights.NativeInstance, U1, U2, NewKnots.NativeInstance, NewMults.NativeInstance, NewPoles.NativeInstance, NewWeights.NativeInstance);
        }

        public static unsafe void Trimming(int Degree, [MarshalAs(UnmanagedType.U1)] bool Periodic, int Dimension, TColStd_Array1OfReal Knots, TColStd_Array1OfInteger Mults, TColStd_Array1OfReal Poles, double U1, double U2, TColStd_Array1OfReal NewKnots, TColStd_Array1OfInteger NewMults, TColStd_Array1OfReal NewPoles)
        {
            // NewPoles is packed by Dimension like the other flat-array overloads.
            Module1.alwc(Degree, Periodic, Dimension, Knots.NativeInstance, Mults.NativeInstance, Poles.NativeInstance, U1, U2, NewKnots.NativeInstance, NewMults.NativeInstance, NewPoles.NativeInstance);
        }

        /// <summary>
        /// The <CacheArray> contains the coefficients P(i) of the curve expressed in Bernstein base:
        ///
        ///  C(u) = sum { P(i) * Bi }
        ///  Bi(u) is the i-th Bernstein polynomial of degree <Degree>:
        ///  Bi(u) = C(Degree,i) * (1-u)**(Degree-i) * u**i
        /// </summary>
        public static unsafe void BuildCache(double theParameter, double theSpanDomain, [MarshalAs(UnmanagedType.U1)] bool thePeriodicFlag, int theDegree, int theSpanIndex, TColStd_Array1OfReal theFlatKnots, TColgp_Array1OfPnt2d thePoles, TColStd_Array1OfReal theWeights, TColStd_Array2OfReal theCacheArray)
        {
            // theCacheArray is two-dimensional, and theSpanIndex picks the flat-knot span that is
            // expanded into it.
            Module1.alvn(theParameter, theSpanDomain, thePeriodicFlag, theDegree, theSpanIndex, theFlatKnots.NativeInstance, thePoles.NativeInstance, theWeights.NativeInstance, theCacheArray.NativeInstance);
        }

        public static unsafe void BuildCache(double theParameter, double theSpanDomain, [MarshalAs(UnmanagedType.U1)] bool thePeriodicFlag, int theDegree, int theSpanIndex, TColStd_Array1OfReal theFlatKnots, TColgp_Array1OfPnt thePoles, TColStd_Array1OfReal theWeights, TColStd_Array2OfReal theCacheArray)
        {
            Module1.alvn(theParameter, theSpanDomain, thePeriodicFlag, theDegree, theSpanIndex, theFlatKnots.NativeInstance, thePoles.NativeInstance, theWeights.NativeInstance, theCacheArray.NativeInstance);
        }

        /// <summary>
        /// In this overload the second double is named as an inverse. A span from 2 to 6 has length
        /// 4, so it would be passed as 0.25.
        /// </summary>
        public static unsafe void BuildCache(double U, double InverseOfSpanDomain, [MarshalAs(UnmanagedType.U1)] bool PeriodicFlag, int Degree, TColStd_Array1OfReal FlatKnots, TColgp_Array1OfPnt2d Poles, TColStd_Array1OfReal Weights, TColgp_Array1OfPnt2d CachePoles, TColStd_Array1OfReal CacheWeights)
        {
            Module1.alvn(U, InverseOfSpanDomain, PeriodicFlag, Degree, FlatKnots.NativeInstance, Poles.NativeInstance, Weights.NativeInstance, CachePoles.NativeInstance, CacheWeights.NativeInstance);
        }

        public static unsafe void BuildCache(double U, double InverseOfSpanDomain, [MarshalAs(UnmanagedType.U1)] bool PeriodicFlag, int Degree, TColStd_Array1OfReal FlatKnots, TColgp_Array1OfPnt Poles, TColStd_Array1OfReal Weights, TColgp_Array1OfPnt CachePoles, TColStd_Array1OfReal CacheWeights)
        {
            Module1.alvn(U, InverseOfSpanDomain, PeriodicFlag, Degree, FlatKnots.NativeInstance, Poles.NativeInstance, Weights.NativeInstance, CachePoles.NativeInstance, CacheWeights.NativeInstance);
        }

        /// <summary>
        /// Computes the polynomial coefficients of a rational or polynomial curve.
        /// </summary>
        public static unsafe void PolesCoefficients(TColgp_Array1OfPnt Poles, TColStd_Array1OfReal Weights, TColgp_Array1OfPnt CachePoles, TColStd_Array1OfReal CacheWeights)
        {
            // CachePoles and CacheWeights receive the coefficients and need the same lengths as
            // Poles and Weights.
            Module1.sgr(Poles.NativeInstance, Weights.NativeInstance, CachePoles.NativeInstance, CacheWeights.NativeInstance);
        }

        public static unsafe void PolesCoefficients(TColgp_Array1OfPnt Poles, TColgp_Array1OfPnt CachePoles)
        {
            // The native pointer is read into a local first, so the same argument shape is used in
            // the native call.
            PntArrayNative* __arg2 = CachePoles.NativeInstance;
            // Both weight arguments are passed as 0, which becomes a null pointer. That makes this
            // the non-rational form, with no weights read or written.
            Module1.sgr(Poles.NativeInstance, 0, __arg2, 0);
        }

        public static unsafe void PolesCoefficients(TColgp_Array1OfPnt2d Poles, TColStd_Array1OfReal Weights, TColgp_Array1OfPnt2d CachePoles, TColStd_Array1OfReal CacheWeights)
        {
            Module1.sgr(Poles.NativeInstance, Weights.NativeInstance, CachePoles.NativeInstance, CacheWeights.NativeInstance);
        }

        public static unsafe void PolesCoefficients(TColgp_Array1OfPnt2d Poles, TColgp_Array1OfPnt2d CachePoles)
        {
            Pnt2dArrayNative* __arg2 = CachePoles.NativeInstance;
            // This is the 2D counterpart of the non-rational form. Both weight arguments are null
            // pointers.
            Module1.sgr(Poles.NativeInstance, 0, __arg2, 0);
        }

        public static unsafe double FlatBezierKnots(int Degree)
        {
            // The native call returns a pointer, and only the single double it points to is copied
            // into the result.
            var __ret = *Module1.alvm(Degree);
            return __ret;
        }

        /// <summary>
        /// This method builds the parameters to create a BSpline from its flat knots.
        /// </summary>
        public static unsafe void BuildSchoenbergPoints(int Degree, TColStd_Array1OfReal FlatKnots, TColStd_Array1OfReal Parameters)
        {
            // Parameters receives one value per pole, so it must be sized to the pole count
            // implied by Degree and FlatKnots.
            Module1.alvl(Degree, FlatKnots.NativeInstance, Parameters.NativeInstance);
        }

        /// <summary>
        /// Param theKnots Original knots sequence Param theMults Original multiplicities Param theDegree Original curve degree Param isPeriodic Specifies if the curve is periodic or not Param theContinuity Required global curve continuity
        /// Params:
        ///     theFirst – "Lower bound of required parameter range"
        ///     theLast – "Upper bound of required parameter range"
        /// </summary>
        public static unsafe int Intervals(TColStd_Array1OfReal theKnots, TColStd_Array1OfInteger theMults, int theDegree, [MarshalAs(UnmanagedType.U1)] bool isPeriodic, int theContinuity, double theFirst, double theLast, double theTolerance, TColStd_Array1OfReal theIntervals)
        {
            // The return value is the interval count. theIntervals receives the breakpoints, so it
            // must hold at least that count plus one values.
            int __ret = Module1.alvg(theKnots.NativeInstance, theMults.NativeInstance, theDegree, isPeriodic, theContinuity, theFirst, theLast, theTolerance, theIntervals.NativeInstance);
            return __ret;
        }
    }

}
