namespace TELVIBEX.Occt;

/// <summary>
/// Represents a B-spline curve.
/// Wraps the native curve with methods to increase degree, add/remove knots, and set curve properties.
/// </summary>
public sealed partial class Geom_BSplineCurve : Geom_BoundedCurve
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    internal unsafe Geom_BSplineCurve(global::Geom_BSplineCurve* nativeInstance) : base((global::Geom_BoundedCurve*)nativeInstance)
    {
    }

    /// <summary>
    /// Reinterprets the base-class pointer as a Geom_BSplineCurve pointer on every read. It holds
    /// no reference of its own, so the wrapper must stay reachable for as long as the pointer is in
    /// use.
    /// </summary>
    internal unsafe global::Geom_BSplineCurve* NativeInstance => (global::Geom_BSplineCurve*) _NativeInstance;

    // Increases the degree of the Bspline curve
    public unsafe void IncreaseDegree(int Degree) {
        Module1.anfz(NativeInstance, Degree);
        // KeepAlive keeps this wrapper reachable until the native call has returned. Without it,
        // the last use of this is the read of NativeInstance, and the collector could reclaim the
        // wrapper while the kernel is still working on the pointer. Every instance method below
        // ends this way for the same reason.
        System.GC.KeepAlive(this);
    }

    // Increases the multiplicities of the knots between the knots of index
    // I1 and the  knots index I2 (included) to Mult.
    // Raised if  the multiplicity becomes greater than the degree of the
    // B-spline. Warning
    // It is forbidden to modify the knots corresponding to the extremities of
    // the curve.
    public unsafe void IncreaseMultiplicity(int I1, int I2, int M) {
        Module1.anfy(NativeInstance, I1, I2, M);
        System.GC.KeepAlive(this);
    }

    // Increases the multiplicity of the knot of index Index to M.
    // Raised if  the multiplicity becomes greater than the degree of the
    // B-spline. Warning
    // It is forbidden to modify the knots corresponding to the extremities of
    // the curve.
    public unsafe void IncreaseMultiplicity(int Index, int M) {
        Module1.anfy(NativeInstance, Index, M);
        System.GC.KeepAlive(this);
    }

    // Increments the multiplicities of the knots between the knots of index
    // I1 and the  knots index I2 (included)  by Step.
    // Raised if  the multiplicity becomes greater than the degree of the
    // B-spline. Warning
    // It is forbidden to modify the knots corresponding to the extremities of
    // the curve.
    public unsafe void IncrementMultiplicity(int I1, int I2, int M) {
        // M is added to each current multiplicity, not assigned. At degree 3, interior
        // multiplicities 1 and 2 with M = 1 become 2 and 3. With M = 2 the second would reach 4
        // and exceed the degree.
        Module1.anfx(NativeInstance, I1, I2, M);
        System.GC.KeepAlive(this);
    }

    // Inserts a knot value  in the sequence of knots.
    // If <Add> is True (default), the multiplicity of the knot is increased by
    // <M>. If <U> is not on the parameter range nothing is done.
    // If the multiplicity is negative or null nothing is done. The new
    // multiplicity  of the knot is limited to the degree.
    // The tolerance criterion for knot equality is the max of
    // ParametricTolerance and  Epsilon(U). Warnings :
    // if <U> is less than the first parameter or greater than the last
    // parameter of the B-Spline curve nothing is done.
    public unsafe void InsertKnot(double U) {
        // Fills in M = 1, tolerance 0.0 and Add = true. With 0.0 the equality criterion falls back
        // to Epsilon(U), so only a value equal to an existing knot within machine precision merges
        // into it. Any other value becomes a new knot of multiplicity 1.
        Module1.anfw(NativeInstance, U, 1, 0.0, true);
        System.GC.KeepAlive(this);
    }

    // Inserts a knot value  in the sequence of knots.
    // If <Add> is True (default), the multiplicity of the knot is increased by
    // <M>. If <U> is not on the parameter range nothing is done.
    // If the multiplicity is negative or null nothing is done. The new
    // multiplicity  of the knot is limited to the degree.
    // The tolerance criterion for knot equality is the max of
    // ParametricTolerance and  Epsilon(U). Warnings :
    // if <U> is less than the first parameter or greater than the last
    // parameter of the B-Spline curve nothing is done.
    public unsafe void InsertKnot(double U, int M) {
        // Tolerance stays 0.0 and Add stays true. An existing knot of multiplicity 1 given M = 2
        // reaches 3 at degree 3, but is capped at 2 at degree 2.
        Module1.anfw(NativeInstance, U, M, 0.0, true);
        System.GC.KeepAlive(this);
    }

    // Inserts a knot value  in the sequence of knots.
    // If <Add> is True (default), the multiplicity of the knot is increased by
    // <M>. If <U> is not on the parameter range nothing is done.
    // If the multiplicity is negative or null nothing is done. The new
    // multiplicity  of the knot is limited to the degree.
    // The tolerance criterion for knot equality is the max of
    // ParametricTolerance and  Epsilon(U). Warnings :
    // if <U> is less than the first parameter or greater than the last
    // parameter of the B-Spline curve nothing is done.
    public unsafe void InsertKnot(double U, int M, double ParametricTolerance) {
        Module1.anfw(NativeInstance, U, M, ParametricTolerance, true);
        System.GC.KeepAlive(this);
    }

    // Inserts a knot value  in the sequence of knots.
    // If <Add> is True (default), the multiplicity of the knot is increased by
    // <M>. If <U> is not on the parameter range nothing is done.
    // If the multiplicity is negative or null nothing is done. The new
    // multiplicity  of the knot is limited to the degree.
    // The tolerance criterion for knot equality is the max of
    // ParametricTolerance and  Epsilon(U). Warnings :
    // if <U> is less than the first parameter or greater than the last
    // parameter of the B-Spline curve nothing is done.
    public unsafe void InsertKnot(double U, int M, double ParametricTolerance, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool Add) {
        // With Add false, M is not added to the multiplicity an existing knot already has.
        Module1.anfw(NativeInstance, U, M, ParametricTolerance, Add);
        System.GC.KeepAlive(this);
    }

    // Inserts a set of knots  values  in the sequence of knots.
    // If <Add> is True, the multiplicity of the knot is increased by
    // <M>. A knot value can ben inseted only if it is in the parameter range
    // nothing is done otherwise.
    // If the multiplicity is negative or null nothing is done. The new
    // multiplicity  of the knot is limited to the degree.
    // The tolerance criterion for knot equality is the max of
    // ParametricTolerance and  Epsilon(U). Warnings :
    // Only the knots which are in the current range of parameters are
    // inserted.
    public unsafe void InsertKnots(TColStd_Array1OfReal Knots, TColStd_Array1OfInteger Mults) {
        // Unlike InsertKnot, the shorter overloads here pass Add = false, along with tolerance
        // 0.0. Knots and Mults are read index by index, so Mults(i) belongs to Knots(i).
        Module1.anfv(NativeInstance, Knots.NativeInstance, Mults.NativeInstance, 0.0, false);
        System.GC.KeepAlive(this);
    }

    // Inserts a set of knots  values  in the sequence of knots.
    // If <Add> is True, the multiplicity of the knot is increased by
    // <M>. A knot value can ben inseted only if it is in the parameter range
    // nothing is done otherwise.
    // If the multiplicity is negative or null nothing is done. The new
    // multiplicity  of the knot is limited to the degree.
    // The tolerance criterion for knot equality is the max of
    // ParametricTolerance and  Epsilon(U). Warnings :
    // Only the knots which are in the current range of parameters are
    // inserted.
    public unsafe void InsertKnots(TColStd_Array1OfReal Knots, TColStd_Array1OfInteger Mults, double ParametricTolerance) {
        // Add stays false here as well.
        Module1.anfv(NativeInstance, Knots.NativeInstance, Mults.NativeInstance, ParametricTolerance, false);
        System.GC.KeepAlive(this);
    }

    // Inserts a set of knots  values  in the sequence of knots.
    // If <Add> is True, the multiplicity of the knot is increased by
    // <M>. A knot value can ben inseted only if it is in the parameter range
    // nothing is done otherwise.
    // If the multiplicity is negative or null nothing is done. The new
    // multiplicity  of the knot is limited to the degree.
    // The tolerance criterion for knot equality is the max of
    // ParametricTolerance and  Epsilon(U). Warnings :
    // Only the knots which are in the current range of parameters are
    // inserted.
    public unsafe void InsertKnots(TColStd_Array1OfReal Knots, TColStd_Array1OfInteger Mults, double ParametricTolerance, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool Add) {
        Module1.anfv(NativeInstance, Knots.NativeInstance, Mults.NativeInstance, ParametricTolerance, Add);
        System.GC.KeepAlive(this);
    }

    // Reduces the multiplicity of the knot of index <Index> to <M>.
    // If <M> is equal to 0, the knot is removed. With a modification of the
    // array of poles.
    // raises if Index is not in the range [FirstUKnotIndex, LastUKnotIndex]
    // Tolerance is tolerance used to check if geometry keep the same
    // returned value
    // true : if done or nothing to do
    // false : if impossible.
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    public unsafe bool RemoveKnot(int Index, int M, double Tolerance) {
        // Each unit of multiplicity removed takes one pole away. For example, a knot of
        // multiplicity 2 with M = 0 leaves NbPoles() two smaller. A false result means the change
        // could not be kept within Tolerance.
        bool a = Module1.anfu(NativeInstance, Index, M, Tolerance);
        System.GC.KeepAlive(this);
        return a;
    }

    // Segments the curve between U1 and U2.
    // The curve is oriented in the direction of increasing parameter
    // and eventually reparametrized so U1 becomes the StartPoint (P1)
    // and U2 the EndPoint of the curve (P2).
    // The tolerance criterion for knots equality is theTolerance. P1 = C(U1),
    // P2 = C(U2). Warnings :
    // This methods segment between the  parameters U1 and U2 by
    // substitution of the parameters  as does the Geom_Curve methods but with
    // a control of the modifications over the curve.
    // To avoid the control you have to check before the call that :
    // U1 and U2 belongs to [FirstParameter, LastParameter]
    // U1 < U2
    // Exceptions
    // Standard_DomainError if U1 is greater than U2
    public unsafe void Segment(double U1, double U2) {
        // 1E-09 is the default knot-equality tolerance. A bound within 1E-09 of an existing knot
        // is treated as that knot rather than as a new one.
        Module1.anft(NativeInstance, U1, U2, 1E-09);
        System.GC.KeepAlive(this);
    }

    // Segments the curve between U1 and U2.
    // The curve is oriented in the direction of increasing parameter
    // and eventually reparametrized so U1 becomes the StartPoint (P1)
    // and U2 the EndPoint of the curve (P2).
    // The tolerance criterion for knots equality is theTolerance. P1 = C(U1),
    // P2 = C(U2). Warnings :
    // This methods segment between the  parameters U1 and U2 by
    // substitution of the parameters  as does the Geom_Curve methods but with
    // a control of the modifications over the curve.
    // To avoid the control you have to check before the call that :
    // U1 and U2 belongs to [FirstParameter, LastParameter]
    // U1 < U2
    // Exceptions
    // Standard_DomainError if U1 is greater than U2
    public unsafe void Segment(double U1, double U2, double theTolerance) {
        Module1.anft(NativeInstance, U1, U2, theTolerance);
        System.GC.KeepAlive(this);
    }

    // Assigns the knot of range <Index> the value <K> and its multiplicity
    // the value <M> if <M> is given.
    // Thus if the value K is not equal to the value of the knot of index
    // Index if <Index> < 1 or > NbKnots.  if abs(<K> - Knot (<Index>) ) >
    // ParametricTolerance, but <K> respects the  local  convexity then this
    // method changes not only the knot of index Index but also the Knots
    // placed before or after according to whether the value K is found in
    // the interval defined by the knot values placed before or after <Index>.
    public unsafe void SetKnot(int Index, double K, int M) {
        Module1.anfr(NativeInstance, Index, K, M);
        System.GC.KeepAlive(this);
    }

    // Assigns the value  K to the knot of index Index
    // Thus if the value K is not equal to the value of the knot of index
    // Index if <Index> < 1 or > NbKnots.  if abs(<K> - Knot (<Index>) ) >
    // ParametricTolerance, but <K> respects the  local  convexity then this
    // method changes not only the knot of index Index but also the Knots
    // placed before or after according to whether the value K is found in
    // the interval defined by the knot values placed before or after <Index>.
    public unsafe void SetKnot(int Index, double K) {
        Module1.anfr(NativeInstance, Index, K);
        System.GC.KeepAlive(this);
    }

    // Set all the knots in the knots table
    public unsafe void SetKnots(TColStd_Array1OfReal K) {
        // K replaces knot values only; multiplicities are kept. K therefore needs NbKnots()
        // entries in increasing order.
        Module1.anfs(NativeInstance, K.NativeInstance);
        System.GC.KeepAlive(this);
    }

    // Make  a B-spline curve  periodic.  All  the    knots must   be
    // strictly increasing
    // Warnings :
    // Do nothing if the curve is rational.
    // Modify  the  knot sequence to meet the
    // best tolerance criterion. Raises ConstructionError if the first
    // knot is not equal to the last knot +  period or if the knot
    // sequence   before or after periodicity arises is not  strictly
    // increasing, ( see   SetOrigin  )
    public unsafe void SetPeriodic() {
        Module1.anfp(NativeInstance);
        System.GC.KeepAlive(this);
    }

    // Assigns the  following knot sequence to the B-spline  curve :
    // Knots (Index), ... , Knots (NbKnots),
    // Knots (1) + Period , ... , Knots (Index - 1) + Period
    // Raised if the new origine is not
    // on the curve.
    // Raised if  it is  not a periodic curve
    // <Tol>  is used to test for the 3D points identity.
    // Warning
    // The knot sequence is shifted, but the curve is not modified. The
    // first and the last knots are still the first and the last.
    public unsafe void SetOrigin(double U, double Tol) {
        Module1.anfo(NativeInstance, U, Tol);
        System.GC.KeepAlive(this);
    }

    // Assigns the  following knot sequence to the B-spline  curve :
    // Knots (I1), ... , Knots (NbKnots), Knots (1) + Period ,  ... , Knots (I1 - 1) + Period
    // Raised if  it is  not a periodic curve
    // Warning
    // The knot sequence is shifted, but the curve is not modified. The
    // first and the last knots are still the first and the last.
    public unsafe void SetOrigin(int Index) {
        Module1.anfo(NativeInstance, Index);
        System.GC.KeepAlive(this);
    }

    // Changes this curve into a non-periodic curve.
    // The knots and mults of this curve are recomputed so that the parametrization is not changed.
    // Warning
    // Warnings : it does nothing if the curve is rational.
    public unsafe void SetNotPeriodic() {
        Module1.anfn(NativeInstance);
        System.GC.KeepAlive(this);
    }

    // Modifies the  weight   of the  pole of  range
    // <Index>.   As a  consequence the
    // curve  can  be  non  rational.  If  the
    // curve   becomes non rational  the weight
    // table is  destroyed. Warning
    // If <Index>  is not in 1, NbPole the  index
    // will be truncated
    public unsafe void SetWeight(int Index, double Weight) {
        // After the call, IsRational reflects whether the weights still differ. If the one
        // differing weight is set back to the common value, the curve becomes non rational and
        // Weights() returns null.
        Module1.anfl(NativeInstance, Index, Weight);
        System.GC.KeepAlive(this);
    }
    // Computes the tangent vectors at the end points.
    // Then compare the directions of the tangent to the given angular
    // tolerance.
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    public unsafe bool IsG1(double theTf, double theTl, double theAngTol) {
        // theAngTol is an angle, compared against the angle between the two end tangents; it is
        // not a distance.
        bool a = Module1.anfi(NativeInstance, theTf, theTl, theAngTol);
        System.GC.KeepAlive(this);
        return a;
    }

    // If the weights are all identical,
    // returns False. Otherwise returns True.
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    public unsafe bool IsRational() {
        bool a = Module1.anfh(NativeInstance);
        System.GC.KeepAlive(this);
        return a;
    }

    // Returns the degree of this curve.
    public unsafe int Degree() {
        int a = Module1.anfg(NativeInstance);
        System.GC.KeepAlive(this);
        return a;
    }

    // Returns the index of the knot corresponding to the first parameter
    // of this curve.
    public unsafe int FirstUKnotIndex() {
        // Knot indices count from 1, as in every knot accessor of this class.
        int a = Module1.anez(NativeInstance);
        System.GC.KeepAlive(this);
        return a;
    }

    // Returns the value of the knot of range index.
    public unsafe double Knot(int Index) {
        double a = Module1.aney(NativeInstance, Index);
        System.GC.KeepAlive(this);
        return a;
    }

    // Returns the knots of the B-spline curve;
    // the length of "K" is NbKnots
    public unsafe void Knots(TColStd_Array1OfReal K) {
        // K is filled in place, so the caller allocates it with NbKnots() entries.
        Module1.anex(NativeInstance, K.NativeInstance);
        System.GC.KeepAlive(this);
    }

    // Returns the knots of the B-spline curve;
    // the length of "K" is the sum of the multiplicities of the knots.
    public unsafe void KnotSequence(TColStd_Array1OfReal K) {
        // Knots 0 1 2 with multiplicities 3 1 3 give a sequence of 7 values, 0 0 0 1 2 2 2. K
        // needs 7 entries here, not NbKnots() = 3.
        Module1.anew(NativeInstance, K.NativeInstance);
        System.GC.KeepAlive(this);
    }

    // Returns the type of the knots :
    // - NonUniform, if all knots differ in more than
    //    the Epsilon(U) criterion,
    // - Uniform, if all knots are equal.
    // - QuasiUniform,     if knots differ in more than
    //   Epsilon(U), only for the first and the last
    //   knot which have a multiplicity of Degree + 1;
    // - PiecewiseBezier,  if knots differ in more than
    //   Epsilon(U), only for the first and the last knot which have a multiplicity of Degree + 1. Furthermore  every interior knots have a multiplicity equal to Degree.
    // Otherwise Non uniform is returned.
    public unsafe GeomAbs_BSplKnotDistribution KnotDistribution() {
        // The native enum is converted by a plain cast. The managed GeomAbs_BSplKnotDistribution
        // must keep the same numeric values as the native one, or a value maps to the wrong name.
        global::GeomAbs_BSplKnotDistribution a = Module1.anev(NativeInstance);
        System.GC.KeepAlive(this);
        return (GeomAbs_BSplKnotDistribution) a;
    }

    // Returns the index of the knot corresponding to the last parameter
    // of this curve.
    public unsafe int LastUKnotIndex() {
        int a = Module1.aneu(NativeInstance);
        System.GC.KeepAlive(this);
        return a;
    }

    // The returned value is the parametric multiplicity of the knot of range
    // Index.  geometric multiplicity =
    // BSplCLib::GetCurveMultForStore(parametric multiplicity)
    public unsafe int Multiplicity(int Index) {
        int a = Module1.anes(NativeInstance, Index);
        System.GC.KeepAlive(this);
        return a;
    }

    // Returns the multiplicities of the knots of the B-spline curve.
    // if "M" Length is not equal to the number of knots.
    public unsafe void Multiplicities(TColStd_Array1OfInteger M) {
        // M is filled in place and is parallel to Knots: M(i) is the multiplicity of Knot(i).
        Module1.aner(NativeInstance, M.NativeInstance);
        System.GC.KeepAlive(this);
    }

    // Returns  the   number  of knots.  Each  knot  is
    // counted only once.
    public unsafe int NbKnots() {
        int a = Module1.aneq(NativeInstance);
        System.GC.KeepAlive(this);
        return a;
    }

    // Returns the number of poles.
    public unsafe int NbPoles() {
        // For a non-periodic curve, NbPoles is the sum of the multiplicities minus Degree minus 1.
        // Multiplicities 3 1 3 at degree 2 give 7 - 3 = 4 poles.
        int a = Module1.anep(NativeInstance);
        System.GC.KeepAlive(this);
        return a;
    }

    // Returns the poles of the B-spline curve.
    // raises if "P" lenght is not equal to number of poles.
    public unsafe void Poles(TColgp_Array1OfPnt P) {
        // P is filled in place; the caller sizes it with NbPoles() entries.
        Module1.anen(NativeInstance, P.NativeInstance);
        System.GC.KeepAlive(this);
    }

    // Only valid if Index is in the range [ 1, number of poles]
    // Raised if the weights are not defined (this curve is non rational)
    public unsafe double Weight(int Index) {
        double a = Module1.anem(NativeInstance, Index);
        System.GC.KeepAlive(this);
        return a;
    }

    // Returns the weights of the B-spline curve.
    // returns nullptr if this curve is non rational.
    // else W is the table of weights the length
    // of this table is number of poles.
    public unsafe TColStd_Array1OfReal Weights() {
        // A null native pointer becomes null, not an empty array. Callers must test for null, or
        // IsRational, before reading weights.
        NativeRealArray* a = Module1.anel(NativeInstance);
        System.GC.KeepAlive(this);
        return a == null ? null : new TColStd_Array1OfReal((NativeRealArrayHandle*)a);
    }

    // Returns the weights of the B-spline curve.
    // raises if W is null (this curve is non rational)
    // W is the table of weights the length
    // of this table is number of poles.
    // W remains unchanged if the curve is non rational.
    public unsafe void Weights(TColStd_Array1OfReal W) {
        // This overload fills W in place and never returns null; W is sized with NbPoles()
        // entries.
        Module1.anel(NativeInstance, W.NativeInstance);
        System.GC.KeepAlive(this);
    }

    /// <summary>
    /// Static. It reads a limit rather than this curve, so there is no instance to keep alive.
    /// </summary>
    public static int MaxDegree() {
        return Module1.anek();
    }

    /// <summary>
    /// The class is sealed, so no runtime type test is needed to pick a more derived wrapper,
    /// unlike Geom_Point.CreateDowncasted.
    /// </summary>
    internal static unsafe Geom_BSplineCurve CreateDowncasted(global::Geom_BSplineCurve* instance)
        => new Geom_BSplineCurve(instance);
}
