namespace TELVIBEX.Occt;

/// <summary>
/// Represents a B-spline surface.
/// Wraps the native surface with methods to increase degree, add/remove knots, modify poles and weights, and set surface properties.
/// </summary>
public sealed partial class Geom_BSplineSurface : Geom_BoundedSurface
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    internal unsafe Geom_BSplineSurface(global::Geom_BSplineSurface* nativeInstance) : base((global::Geom_BoundedSurface*)nativeInstance)
    {
    }

    /// <summary>
    /// Reinterprets the base-class pointer as a Geom_BSplineSurface pointer on every read. It holds
    /// no reference, so the wrapper must outlive each use of the pointer.
    /// </summary>
    internal unsafe global::Geom_BSplineSurface* NativeInstance => (global::Geom_BSplineSurface*) _NativeInstance;

    // Transpose   the  B-spline surface in the U and  V directions.
    // The UIsoCurve becomes the VIsoCurve and vice-versa.
    public unsafe void ExchangeUV() {
        // U and V trade places, so degrees, knot counts and pole counts read before the call are
        // stale afterwards. For example, UDegree 3 and VDegree 2 become 2 and 3.
        Module1.aneg(NativeInstance);
        // KeepAlive keeps this wrapper reachable until the native call returns, so the native
        // surface is not released while the kernel still uses the pointer. Every instance method
        // below ends this way for that reason.
        System.GC.KeepAlive(this);
    }

    // Makes the B-spline surface periodic  in the direction U.
    // The knot values in the array Knots1 must be in strict increasing order.
    // Raised if the degree of the  surface is greater than or equal to the
    // number of knots in the V direction.
    // Raised if the first knot is not equal to the last knot +  period in
    // the direction U that is to say if
    // Knots1 (1) <> CKnots1(NuKnots) - VPeriod
    public unsafe void SetUPeriodic() {
        Module1.anef(NativeInstance);
        System.GC.KeepAlive(this);
    }

    // Makes the B-spline surface periodic  in the direction V.
    // The knot values in the array Knots2 must be in strict increasing order.
    // Raised if the degree of the  surface is greater than or equal to the
    // number of knots in the U direction.
    // Raised if the first knot is not equal to the last knot +  period in
    // the direction V that is to say if
    // Knots2 (1) <> CKnots2(NvKnots) - UPeriod
    public unsafe void SetVPeriodic() {
        Module1.anee(NativeInstance);
        System.GC.KeepAlive(this);
    }

    // Shifts the knot sequence in the U direction so that the knot of
    // index Index becomes the first one.
    public unsafe void SetUOrigin(int Index) {
        Module1.anec(NativeInstance, Index);
        System.GC.KeepAlive(this);
    }

    // Shifts the knot sequence in the V direction so that the knot of
    // index Index becomes the first one.
    public unsafe void SetVOrigin(int Index) {
        Module1.aneb(NativeInstance, Index);
        System.GC.KeepAlive(this);
    }

    // Changes   this   D1...Dn uniform  B-spline surface  into a D1...Dn non
    // uniform one in the U direction; this means that in the new parametrization;
    // - the first and last knots have a multiplicity of degree + 1
    // - each interior knot has a multiplicity of  n.
    // Raised if the B-spline surface is already non uniform, (i.e not D1..Dn ).
    public unsafe void SetUNotPeriodic() {
        Module1.anea(NativeInstance);
        System.GC.KeepAlive(this);
    }

    // Changes   this   D1...Dn uniform  B-spline surface  into a D1...Dn non
    // uniform one in the V direction; this means that in the new parametrization;
    // - the first and last knots have a multiplicity of degree + 1
    // - each interior knot has a multiplicity of  n.
    // Raised if the B-spline surface is already non uniform, (i.e not D1..Dn ).
    public unsafe void SetVNotPeriodic() {
        Module1.andz(NativeInstance);
        System.GC.KeepAlive(this);
    }

    // Increases the degrees of the B-spline surface.
    // New degrees must be greater than current ones.
    // Warning
    // - If the surface is a Bezier like surface and
    //   - UTangentExists or VTangentExists is False
    //     (no control on tangent) FillPoles works only
    //     for increasing the U direction or V direction
    public unsafe void IncreaseDegree(int UDegree, int VDegree) {
        Module1.andy(NativeInstance, UDegree, VDegree);
        System.GC.KeepAlive(this);
    }

    // Inserts a  knot value  in the sequence  of  knots in the U
    // direction. If 'Add' is True (Default) the multiplicity of the
    // knot is increased by M.
    // A knot value can be inserted only if it is in the current parameter range.
    // Warning
    // If  <Index> is greater than  the number of knots nothing is done.
    // If the multiplicity is null or negative (<M> <= 0 and Add = True )
    // methods does nothing.
    public unsafe void InsertUKnots(TColStd_Array1OfReal Knots, TColStd_Array1OfInteger Mults) {
        // Unlike the curve's InsertKnots, the shorter overloads here pass Add = true, so Mults are
        // increments added to any existing multiplicity. Tolerance 0.0 leaves Epsilon(U) as the
        // equality criterion. Knots(i) is paired with Mults(i).
        Module1.andx(NativeInstance, Knots.NativeInstance, Mults.NativeInstance, 0.0, true);
        System.GC.KeepAlive(this);
    }

    // Inserts a  knot value  in the sequence  of  knots in the U
    // direction. If 'Add' is True (Default) the multiplicity of the
    // knot is increased by M.
    // A knot value can be inserted only if it is in the current parameter range.
    // Warning
    // If  <Index> is greater than  the number of knots nothing is done.
    // If the multiplicity is null or negative (<M> <= 0 and Add = True )
    // methods does nothing.
    public unsafe void InsertUKnots(TColStd_Array1OfReal Knots, TColStd_Array1OfInteger Mults, double ParametricTolerance) {
        Module1.andx(NativeInstance, Knots.NativeInstance, Mults.NativeInstance, ParametricTolerance, true);
        System.GC.KeepAlive(this);
    }

    // Inserts a  knot value  in the sequence  of  knots in the U
    // direction. If 'Add' is True (Default) the multiplicity of the
    // knot is increased by M.
    // A knot value can be inserted only if it is in the current parameter range.
    // Warning
    // If  <Index> is greater than  the number of knots nothing is done.
    // If the multiplicity is null or negative (<M> <= 0 and Add = True )
    // methods does nothing.
    public unsafe void InsertUKnots(TColStd_Array1OfReal Knots, TColStd_Array1OfInteger Mults, double ParametricTolerance, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool Add) {
        Module1.andx(NativeInstance, Knots.NativeInstance, Mults.NativeInstance, ParametricTolerance, Add);
        System.GC.KeepAlive(this);
    }

    // Inserts a knot value in the sequence of knots in the V direction.
    // If 'Add' is True (Default) the multiplicity of the
    // knot is increased by M.
    // A knot value can be inserted only if it is in the current parameter range.
    // Warning
    // If  <Index> is greater than  the number of knots nothing is done.
    // If the multiplicity is null or negative (<M> <= 0 and Add = True )
    // methods does nothing.
    public unsafe void InsertVKnots(TColStd_Array1OfReal Knots, TColStd_Array1OfInteger Mults) {
        // Same defaults as InsertUKnots: tolerance 0.0 and Add = true.
        Module1.andw(NativeInstance, Knots.NativeInstance, Mults.NativeInstance, 0.0, true);
        System.GC.KeepAlive(this);
    }

    // Inserts a knot value in the sequence of knots in the V direction.
    // If 'Add' is True (Default) the multiplicity of the
    // knot is increased by M.
    // A knot value can be inserted only if it is in the current parameter range.
    // Warning
    // If  <Index> is greater than  the number of knots nothing is done.
    // If the multiplicity is null or negative (<M> <= 0 and Add = True )
    // methods does nothing.
    public unsafe void InsertVKnots(TColStd_Array1OfReal Knots, TColStd_Array1OfInteger Mults, double ParametricTolerance) {
        Module1.andw(NativeInstance, Knots.NativeInstance, Mults.NativeInstance, ParametricTolerance, true);
        System.GC.KeepAlive(this);
    }

    // Inserts a knot value in the sequence of knots in the V direction.
    // If 'Add' is True (Default) the multiplicity of the
    // knot is increased by M.
    // A knot value can be inserted only if it is in the current parameter range.
    // Warning
    // If  <Index> is greater than  the number of knots nothing is done.
    // If the multiplicity is null or negative (<M> <= 0 and Add = True )
    // methods does nothing.
    public unsafe void InsertVKnots(TColStd_Array1OfReal Knots, TColStd_Array1OfInteger Mults, double ParametricTolerance, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool Add) {
        Module1.andw(NativeInstance, Knots.NativeInstance, Mults.NativeInstance, ParametricTolerance, Add);
        System.GC.KeepAlive(this);
    }

    // Reduces the multiplicity of the  knot <UIndex> to <M>.
    // If <M> is equal to 0, the knot is removed. With a modification of the
    // array of poles.
    // raises if UIndex is not in the range [FirstUKnotIndex, LastUKnotIndex]
    // Tolerance is tolerance used to check if geometry keep the same
    // returned value
    // true : if done or nothing to do
    // false : if impossible.
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    public unsafe bool RemoveUKnot(int Index, int M, double Tolerance) {
        // Each unit of U multiplicity removed drops NbUPoles() by one. A U knot of multiplicity 2
        // with M = 0 leaves NbUPoles() two smaller.
        bool a = Module1.andv(NativeInstance, Index, M, Tolerance);
        System.GC.KeepAlive(this);
        return a;
    }

    // Reduces the multiplicity of the  knot <VIndex> to <M>.
    // If <M> is equal to 0, the knot is removed. With a modification of the
    // array of poles.
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    public unsafe bool RemoveVKnot(int Index, int M, double Tolerance) {
        // Each unit of V multiplicity removed drops NbVPoles() by one. A V knot of multiplicity 2
        // with M = 0 leaves NbVPoles() two smaller.
        bool a = Module1.andu(NativeInstance, Index, M, Tolerance);
        System.GC.KeepAlive(this);
        return a;
    }

    // Increases the multiplicity of the knots  between  the
    // knot <FromI1>  and the knot <ToI2>in the direction U to <M>.
    // If <M> is lower or equal to the current multiplicity nothing is done.
    // If <M>  is higher than the degree, the degree is used instead of <M>.
    public unsafe void IncreaseUMultiplicity(int FromI1, int ToI2, int M) {
        // FromI1 and ToI2 are both included. At degree 3, knots 2 to 4 with multiplicities 1, 2
        // and 3 given M = 2 become 2, 2 and 3; only the first one changes.
        Module1.andt(NativeInstance, FromI1, ToI2, M);
        System.GC.KeepAlive(this);
    }

    // Increases  the multiplicity  of the knot  <UIndex> in  the  direction U to <M>.
    public unsafe void IncreaseUMultiplicity(int UIndex, int M) {
        Module1.andt(NativeInstance, UIndex, M);
        System.GC.KeepAlive(this);
    }

    // Increases  the multiplicity  of the  knots  between the knot  <FromI1>
    // and the knot <ToI2>in the direction U by Step.
    public unsafe void IncrementUMultiplicity(int FromI1, int ToI2, int Step) {
        // Step is added, not assigned: multiplicities 1 and 2 with Step 1 become 2 and 3.
        Module1.ands(NativeInstance, FromI1, ToI2, Step);
        System.GC.KeepAlive(this);
    }

    // Increases the multiplicity of the knots  between  the
    // knot <FromI1>  and the knot <ToI2>in the direction V to <M>.
    // If <M> is lower or equal to the current multiplicity nothing is done.
    // If <M>  is higher than the degree, the degree is used instead of <M>.
    public unsafe void IncreaseVMultiplicity(int FromI1, int ToI2, int M) {
        Module1.andr(NativeInstance, FromI1, ToI2, M);
        System.GC.KeepAlive(this);
    }

    // Increases  the multiplicity  of the knot  <VIndex> in  the  direction V to <M>.
    // If <M> is lower or equal to the current multiplicity nothing is done.
    // If <M>  is higher than the degree, the degree is used instead of <M>.
    public unsafe void IncreaseVMultiplicity(int VIndex, int M) {
        Module1.andr(NativeInstance, VIndex, M);
        System.GC.KeepAlive(this);
    }

    // Increases  the multiplicity  of the  knots  between the knot  <FromI1>
    // and the knot <ToI2>in the direction V by Step.
    public unsafe void IncrementVMultiplicity(int FromI1, int ToI2, int Step) {
        // Step is added to each V multiplicity in FromI1..ToI2, both ends included.
        Module1.andq(NativeInstance, FromI1, ToI2, Step);
        System.GC.KeepAlive(this);
    }

    // Inserts a knot value in the sequence of knots in the direction U.
    // If 'Add' is True (default), the multiplicity of the knot is increased by
    // M.
    // 
    // If U is not in the current parameter range (U <FirstUKnot or
    // U> LastUKnot) nothing is done. If U is inserted nothing is done.
    // 
    // If the multiplicity is less or equal to zero nothing is done.
    // The new  multiplicity  of the knot is limited to the degree.
    // 
    // Example:
    // Input values
    // Knots: 0 1 2
    // Mults: 1 3 1
    // 
    // InsertUKnot(1.5, 1)
    // No change.
    // 
    // InsertUKnot(1, 2)
    // InsertUKnot(1.4,5, 1E-2)
    // Knots: 0 1 2
    // Mults: 1 5 1
    // 
    // InsertUKnot(1.1, 1, 1E-2) => No change
    // 
    // InsertUKnot(-1.5, 1)
    // Knots: -1.5 0 1 2
    // Mults:  1   1 3 1
    // 
    // InsertUKnot(1.5, 2, b, false)
    // Knots: 0 1 1.5 2
    // Mults: 1 3 2   1
    // 
    // Warning
    // The surface is not modified if U < FirstUKnot (resp. U > Lastuknot),
    // the surface is not extended.
    // Tolerance criterion for knot equality is the max of ParametricTolerance
    // and Epsilon(U)
    public unsafe void InsertUKnot(double U, int M, double ParametricTolerance) {
        // ParametricTolerance is raised to Epsilon(U) when smaller. With 1E-2, a U of 1.004 falls
        // on an existing knot 1 and raises its multiplicity, while 1.02 becomes a new knot.
        Module1.andp(NativeInstance, U, M, ParametricTolerance, true);
        System.GC.KeepAlive(this);
    }

    // Inserts a knot value in the sequence of knots in the direction U.
    // If 'Add' is True (default), the multiplicity of the knot is increased by
    // M.
    // 
    // If U is not in the current parameter range (U <FirstUKnot or
    // U> LastUKnot) nothing is done. If U is inserted nothing is done.
    // 
    // If the multiplicity is less or equal to zero nothing is done.
    // The new  multiplicity  of the knot is limited to the degree.
    // 
    // Example:
    // Input values
    // Knots: 0 1 2
    // Mults: 1 3 1
    // 
    // InsertUKnot(1.5, 1)
    // No change.
    // 
    // InsertUKnot(1, 2)
    // InsertUKnot(1.4,5, 1E-2)
    // Knots: 0 1 2
    // Mults: 1 5 1
    // 
    // InsertUKnot(1.1, 1, 1E-2) => No change
    // 
    // InsertUKnot(-1.5, 1)
    // Knots: -1.5 0 1 2
    // Mults:  1   1 3 1
    // 
    // InsertUKnot(1.5, 2, b, false)
    // Knots: 0 1 1.5 2
    // Mults: 1 3 2   1
    // 
    // Warning
    // The surface is not modified if U < FirstUKnot (resp. U > Lastuknot),
    // the surface is not extended.
    // Tolerance criterion for knot equality is the max of ParametricTolerance
    // and Epsilon(U)
    public unsafe void InsertUKnot(double U, int M, double ParametricTolerance, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool Add) {
        Module1.andp(NativeInstance, U, M, ParametricTolerance, Add);
        System.GC.KeepAlive(this);
    }

    // Inserts a knot value in the sequence of knots in the direction V.
    // If 'Add' is True (default), the multiplicity of the knot is increased by
    // M.
    // 
    // If V is not in the current parameter range (V <FirstVKnot or
    // V> LastVKnot) nothing is done. If V is inserted nothing is done.
    // 
    // If the multiplicity is less or equal to zero nothing is done.
    // The new  multiplicity  of the knot is limited to the degree.
    // 
    // Warning
    // The surface is not modified if V < FirstVKnot (resp. V > LastVknot),
    // the surface is not extended.
    // Tolerance criterion for knot equality is the max of ParametricTolerance
    // and Epsilon(V)
    public unsafe void InsertVKnot(double V, int M, double ParametricTolerance) {
        // The same rule applies in V: the tolerance used is the larger of ParametricTolerance and
        // Epsilon(V).
        Module1.ando(NativeInstance, V, M, ParametricTolerance, true);
        System.GC.KeepAlive(this);
    }

    // Inserts a knot value in the sequence of knots in the direction V.
    // If 'Add' is True (default), the multiplicity of the knot is increased by
    // M.
    // 
    // If V is not in the current parameter range (V <FirstVKnot or
    // V> LastVKnot) nothing is done. If V is inserted nothing is done.
    // 
    // If the multiplicity is less or equal to zero nothing is done.
    // The new  multiplicity  of the knot is limited to the degree.
    // 
    // Warning
    // The surface is not modified if V < FirstVKnot (resp. V > LastVknot),
    // the surface is not extended.
    // Tolerance criterion for knot equality is the max of ParametricTolerance
    // and Epsilon(V)
    public unsafe void InsertVKnot(double V, int M, double ParametricTolerance, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool Add) {
        Module1.ando(NativeInstance, V, M, ParametricTolerance, Add);
        System.GC.KeepAlive(this);
    }

    // Segments the surface between U1, U2, V1 and V2.
    // To obtain a correct result theUTolerance and theVTolerance should correspond to the 3D space.
    public unsafe void Segment(double U1, double U2, double V1, double V2) {
        // Both tolerances default to 1E-09. The one-tolerance overload sets only the U tolerance
        // and keeps 1E-09 for V, so a V tolerance cannot be given without also giving U.
        Module1.andn(NativeInstance, U1, U2, V1, V2, 1E-09, 1E-09);
        System.GC.KeepAlive(this);
    }

    // Segments the surface between U1, U2, V1 and V2.
    // To obtain a correct result theUTolerance and theVTolerance should correspond to the 3D space.
    public unsafe void Segment(double U1, double U2, double V1, double V2, double theUTolerance) {
        Module1.andn(NativeInstance, U1, U2, V1, V2, theUTolerance, 1E-09);
        System.GC.KeepAlive(this);
    }

    // Segments the surface between U1, U2, V1 and V2.
    // To obtain a correct result theUTolerance and theVTolerance should correspond to the 3D space.
    public unsafe void Segment(double U1, double U2, double V1, double V2, double theUTolerance, double theVTolerance) {
        Module1.andn(NativeInstance, U1, U2, V1, V2, theUTolerance, theVTolerance);
        System.GC.KeepAlive(this);
    }

    // Segments the surface between U1, U2, V1 and V2.
    // Checks if U1 == U2 or V1 == V2.
    // To obtain a correct result theUTolerance and theVTolerance should correspond to the 3D space.
    public unsafe void CheckAndSegment(double U1, double U2, double V1, double V2) {
        // Same defaults as Segment: both tolerances 1E-09, and the one-tolerance form applies its
        // value to U only.
        Module1.andm(NativeInstance, U1, U2, V1, V2, 1E-09, 1E-09);
        System.GC.KeepAlive(this);
    }

    // Segments the surface between U1, U2, V1 and V2.
    // Checks if U1 == U2 or V1 == V2.
    // To obtain a correct result theUTolerance and theVTolerance should correspond to the 3D space.
    public unsafe void CheckAndSegment(double U1, double U2, double V1, double V2, double theUTolerance) {
        Module1.andm(NativeInstance, U1, U2, V1, V2, theUTolerance, 1E-09);
        System.GC.KeepAlive(this);
    }

    // Segments the surface between U1, U2, V1 and V2.
    // Checks if U1 == U2 or V1 == V2.
    // To obtain a correct result theUTolerance and theVTolerance should correspond to the 3D space.
    public unsafe void CheckAndSegment(double U1, double U2, double V1, double V2, double theUTolerance, double theVTolerance) {
        Module1.andm(NativeInstance, U1, U2, V1, V2, theUTolerance, theVTolerance);
        System.GC.KeepAlive(this);
    }

    // Assigns the knot of range <UIndex> the value <U> and its multiplicity
    // the value M.
    // Thus if the value U is not equal to the value of the knot of index
    // UIndex and if abs(u - Knot(UIndex)) < ParametricTolerance,but U
    // respects the local convexity then this method changes not only the
    // knot of index UIndex but also the knot placed before or after
    // according to whether the value U is found in the interval defined by
    // the knots before or after UIndex.
    public unsafe void SetUKnot(int UIndex, double K, int M) {
        Module1.andk(NativeInstance, UIndex, K, M);
        System.GC.KeepAlive(this);
    }

    // Assigns the knot of range <UIndex> the value <U>
    // Thus if the value U is not equal to the value of the knot of index
    // UIndex and if abs(u - Knot(UIndex)) < ParametricTolerance,but U
    // respects the local convexity then this method changes not only the
    // knot of index UIndex but also the knot placed before or after
    // according to whether the value U is found in the interval defined by
    // the knots before or after UIndex.
    public unsafe void SetUKnot(int UIndex, double K) {
        Module1.andk(NativeInstance, UIndex, K);
        System.GC.KeepAlive(this);
    }

    public unsafe void SetUKnots(TColStd_Array1OfReal UK) {
        // UK replaces U knot values only; U multiplicities are kept. UK needs NbUKnots() entries
        // in increasing order.
        Module1.andl(NativeInstance, UK.NativeInstance);
        System.GC.KeepAlive(this);
    }

    // Assigns the knot of range <VIndex> the value <V> and its multiplicity
    // the value M.
    // Thus if the value V is not equal to the value of the knot of index
    // VIndex and if abs(v - Knot(VIndex)) < ParametricTolerance,but V
    // respects the local convexity then this method changes not only the
    // knot of index VIndex but also the knot placed before or after
    // according to whether the value V is found in the interval defined by
    // the knots before or after VIndex.
    public unsafe void SetVKnot(int VIndex, double K, int M) {
        Module1.andi(NativeInstance, VIndex, K, M);
        System.GC.KeepAlive(this);
    }

    // Assigns the knot of range <VIndex> the value <V>
    // Thus if the value V is not equal to the value of the knot of index
    // VIndex and if abs(v - Knot(VIndex)) < ParametricTolerance,but V
    // respects the local convexity then this method changes not only the
    // knot of index VIndex but also the knot placed before or after
    // according to whether the value V is found in the interval defined by
    // the knots before or after VIndex.
    public unsafe void SetVKnot(int VIndex, double K) {
        Module1.andi(NativeInstance, VIndex, K);
        System.GC.KeepAlive(this);
    }

    public unsafe void SetVKnots(TColStd_Array1OfReal VK) {
        // VK replaces V knot values only; V multiplicities are kept. VK needs NbVKnots() entries
        // in increasing order.
        Module1.andj(NativeInstance, VK.NativeInstance);
        System.GC.KeepAlive(this);
    }

    // Modifies this surface by assigning the array CPoles to the column
    // of V iso-parameter of range VIndex.
    public unsafe void SetPoleCol(int VIndex, TColgp_Array1OfPnt CPoles, TColStd_Array1OfReal CPoleWeights) {
        // A column at fixed VIndex runs along U, so CPoles and CPoleWeights both hold NbUPoles()
        // entries, paired by index.
        Module1.ande(NativeInstance, VIndex, CPoles.NativeInstance, CPoleWeights.NativeInstance);
        System.GC.KeepAlive(this);
    }

    // Modifies this surface by assigning the array CPoles to the column
    // of V iso-parameter of range VIndex.
    public unsafe void SetPoleCol(int VIndex, TColgp_Array1OfPnt CPoles) {
        Module1.ande(NativeInstance, VIndex, CPoles.NativeInstance);
        System.GC.KeepAlive(this);
    }

    // Modifies this surface by assigning the array CPoles to the row
    // of U iso-parameter of range UIndex.
    public unsafe void SetPoleRow(int UIndex, TColgp_Array1OfPnt CPoles) {
        // A row at fixed UIndex runs along V, so CPoles holds NbVPoles() entries. A 4 by 5 pole
        // grid takes 4 points per column and 5 per row.
        Module1.andd(NativeInstance, UIndex, CPoles.NativeInstance);
        System.GC.KeepAlive(this);
    }

    // Modifies this surface by assigning the array CPoles to the row
    // of U iso-parameter of range UIndex.
    public unsafe void SetPoleRow(int UIndex, TColgp_Array1OfPnt CPoles, TColStd_Array1OfReal CPoleWeights) {
        Module1.andd(NativeInstance, UIndex, CPoles.NativeInstance, CPoleWeights.NativeInstance);
        System.GC.KeepAlive(this);
    }

    // Modifies this surface by assigning the
    // value Weight to the weight of the pole of
    // range (UIndex, VIndex). If this surface is non rational it is
    // not modified.
    // Exceptions
    // Standard_OutOfRange if UIndex is out of range [1 , NbUPoles]
    // or VIndex is out of range [1 , NbVPoles]
    // Standard_ConstructionError if Weight <= 0. 0
    public unsafe void SetWeight(int UIndex, int VIndex, double Weight) {
        Module1.andc(NativeInstance, UIndex, VIndex, Weight);
        System.GC.KeepAlive(this);
    }

    // Modifies this surface by assigning the Array CPoleWeights to
    // the column of range VIndex of its weights table.
    // Warning
    // If this surface is non rational it is not modified
    public unsafe void SetWeightCol(int VIndex, TColStd_Array1OfReal CPoleWeights) {
        // CPoleWeights holds NbUPoles() entries, one per pole of column VIndex.
        Module1.andb(NativeInstance, VIndex, CPoleWeights.NativeInstance);
        System.GC.KeepAlive(this);
    }

    // Modifies this surface by assigning the Array CPoleWeights to
    // the row of range UIndex of its weights table.
    // Warning
    // If this surface is non rational it is not modified
    public unsafe void SetWeightRow(int UIndex, TColStd_Array1OfReal CPoleWeights) {
        // CPoleWeights holds NbVPoles() entries, one per pole of row UIndex.
        Module1.anda(NativeInstance, UIndex, CPoleWeights.NativeInstance);
        System.GC.KeepAlive(this);
    }
    // Returns True if the weights are not identical
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    public unsafe bool IsURational() {
        bool a = Module1.ancy(NativeInstance);
        System.GC.KeepAlive(this);
        return a;
    }

    // Returns True if the weights are not identical.
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    public unsafe bool IsVRational() {
        bool a = Module1.ancx(NativeInstance);
        System.GC.KeepAlive(this);
        return a;
    }

    // Returns the index of the U-knot corresponding to the first U parameter
    // of this surface.
    public unsafe int FirstUKnotIndex() {
        int a = Module1.ancw(NativeInstance);
        System.GC.KeepAlive(this);
        return a;
    }

    // Returns the index of the V-knot corresponding to the first V parameter
    // of this surface.
    public unsafe int FirstVKnotIndex() {
        int a = Module1.ancv(NativeInstance);
        System.GC.KeepAlive(this);
        return a;
    }

    // Returns the index of the U-knot corresponding to the last U parameter
    // of this surface.
    public unsafe int LastUKnotIndex() {
        int a = Module1.ancu(NativeInstance);
        System.GC.KeepAlive(this);
        return a;
    }

    // Returns the index of the V-knot corresponding to the last V parameter
    // of this surface.
    public unsafe int LastVKnotIndex() {
        int a = Module1.anct(NativeInstance);
        System.GC.KeepAlive(this);
        return a;
    }

    // Computes the number of U-knots.
    public unsafe int NbUKnots() {
        int a = Module1.ancs(NativeInstance);
        System.GC.KeepAlive(this);
        return a;
    }

    /// <summary>
    /// First dimension of the pole and weight grids. For a non-periodic U direction, it equals the
    /// sum of the U multiplicities minus UDegree minus 1.
    /// </summary>
    public unsafe int NbUPoles() {
        int a = Module1.ancr(NativeInstance);
        System.GC.KeepAlive(this);
        return a;
    }

    // Computes the number of V-knots.
    public unsafe int NbVKnots() {
        int a = Module1.ancq(NativeInstance);
        System.GC.KeepAlive(this);
        return a;
    }

    /// <summary>
    /// Second dimension of the pole and weight grids; it follows the same rule with the V knots and
    /// VDegree.
    /// </summary>
    public unsafe int NbVPoles() {
        int a = Module1.ancp(NativeInstance);
        System.GC.KeepAlive(this);
        return a;
    }

    /// <summary>
    /// P is filled in place; the caller supplies a grid of NbUPoles() by NbVPoles().
    /// </summary>
    public unsafe void Poles(TColgp_Array2OfPnt P) {
        Module1.ancn(NativeInstance, P.NativeInstance);
        System.GC.KeepAlive(this);
    }

    /// <summary>
    /// Swaps with VDegree after ExchangeUV.
    /// </summary>
    public unsafe int UDegree() {
        int a = Module1.ancm(NativeInstance);
        System.GC.KeepAlive(this);
        return a;
    }

    // Returns the value of the U knot of range UIndex.
    public unsafe double UKnot(int UIndex) {
        double a = Module1.ancl(NativeInstance, UIndex);
        System.GC.KeepAlive(this);
        return a;
    }

    // Returns the type of the U-knots as :
    // -   NonUniform or
    // -   Uniform or
    // -   QuasiUniform or
    // -   PiecewiseBezier
    // Exceptions Standard_DomainError if all the u rational weights are equal  to one.
    public unsafe GeomAbs_BSplKnotDistribution UKnotDistribution() {
        // A plain cast between enums; the managed values must match the native numbering.
        global::GeomAbs_BSplKnotDistribution a = Module1.anck(NativeInstance);
        System.GC.KeepAlive(this);
        return (GeomAbs_BSplKnotDistribution) a;
    }

    // Returns the knots of the  B-spline  curve  in the
    // direction U; the length of "Ku" is NbKnots().
    public unsafe void UKnots(TColStd_Array1OfReal Ku) {
        // Ku is filled in place with NbUKnots() entries.
        Module1.ancj(NativeInstance, Ku.NativeInstance);
        System.GC.KeepAlive(this);
    }

    // Returns the knots of the  B-spline  curve  in the
    // direction U; the length of "Ku" is the sum of the
    // multiplicities of the  knots.
    public unsafe void UKnotSequence(TColStd_Array1OfReal Ku) {
        // U knots 0 1 with multiplicities 4 4 give 8 values, 0 0 0 0 1 1 1 1, so Ku needs 8
        // entries.
        Module1.anci(NativeInstance, Ku.NativeInstance);
        System.GC.KeepAlive(this);
    }

    /// <summary>
    /// The U multiplicities summed over all U knots equal the length of UKnotSequence.
    /// </summary>
    public unsafe int UMultiplicity(int UIndex) {
        int a = Module1.anch(NativeInstance, UIndex);
        System.GC.KeepAlive(this);
        return a;
    }

    // Returns the multiplicity of the knots of the B-spline
    // curve in the direction U; the length of "Mu" is NbUKnots().
    // raisesif Mu lentgh is not equal to number of knots
    public unsafe void UMultiplicities(TColStd_Array1OfInteger Mu) {
        Module1.ancg(NativeInstance, Mu.NativeInstance);
        System.GC.KeepAlive(this);
    }

    public unsafe int VDegree() {
        int a = Module1.ancf(NativeInstance);
        System.GC.KeepAlive(this);
        return a;
    }

    // Returns the value of the V knot of index VIndex.
    public unsafe double VKnot(int VIndex) {
        double a = Module1.ance(NativeInstance, VIndex);
        System.GC.KeepAlive(this);
        return a;
    }

    // Returns the type of the V-knots as :
    // -   NonUniform or
    // -   Uniform or
    // -   QuasiUniform or
    // -   PiecewiseBezier
    // Exceptions Standard_DomainError if all the v rational weights are equal  to one.
    public unsafe GeomAbs_BSplKnotDistribution VKnotDistribution() {
        // A plain cast between enums; the managed values must match the native numbering.
        global::GeomAbs_BSplKnotDistribution a = Module1.ancd(NativeInstance);
        System.GC.KeepAlive(this);
        return (GeomAbs_BSplKnotDistribution) a;
    }

    // Returns the knots of the  B-spline  curve  in the
    // direction V; the length of "Kv" is NbKnots().
    public unsafe void VKnots(TColStd_Array1OfReal Kv) {
        Module1.ancc(NativeInstance, Kv.NativeInstance);
        System.GC.KeepAlive(this);
    }

    // Returns the knots of the  B-spline  curve  in the
    // direction V; the length of "Kv" is the sum of  the
    // multiplicities of the  knots.
    public unsafe void VKnotSequence(TColStd_Array1OfReal Kv) {
        Module1.ancb(NativeInstance, Kv.NativeInstance);
        System.GC.KeepAlive(this);
    }

    /// <summary>
    /// The V multiplicities summed over all V knots equal the length of VKnotSequence.
    /// </summary>
    public unsafe int VMultiplicity(int VIndex) {
        int a = Module1.anca(NativeInstance, VIndex);
        System.GC.KeepAlive(this);
        return a;
    }

    // Return the multiplicity of the knots of the B-spline
    // curve in the direction V
    // raises if Mv lentgh is not equal to number of knots
    public unsafe void VMultiplicities(TColStd_Array1OfInteger Mv) {
        Module1.anbz(NativeInstance, Mv.NativeInstance);
        System.GC.KeepAlive(this);
    }

    // If the weights are not defined (this surface is non rational)
    // raises NoSuchObject if ((UIndex < 1) or (UIndex > NbUPoles))
    // or ((VIndex < 1) or (VIndex > NbVPoles))
    public unsafe double Weight(int UIndex, int VIndex) {
        double a = Module1.anby(NativeInstance, UIndex, VIndex);
        System.GC.KeepAlive(this);
        return a;
    }

    // Returns the weights to poles grid of the  B-spline surface.
    // returns nullptr if this non rational.
    public unsafe TColStd_Array2OfReal Weights() {
        // Null means non rational. Callers must test for it, because no empty grid is returned.
        NativeArray2OfReal* a = Module1.anbx(NativeInstance);
        System.GC.KeepAlive(this);
        return a == null ? null : new TColStd_Array2OfReal(a);
    }

    // Raised if "W" Lengths are not equal to number of poles on
    // the corresponding directions. Returns the weights to
    // poles grid of the  B-spline surface.
    // raises if this surface is non rational.
    public unsafe void Weights(TColStd_Array2OfReal W) {
        // W is filled in place and is sized NbUPoles() by NbVPoles().
        Module1.anbx(NativeInstance, W.NativeInstance);
        System.GC.KeepAlive(this);
    }

    // Returns the maximum value for the degree of
    // the normalized B-spline basis functions in
    // this package.
    public static int MaxDegree() {
        // Static. It reads a limit, not this surface, so there is no instance to keep alive.
        return Module1.anbo();
    }

    /// <summary>
    /// The class is sealed, so the pointer is wrapped without any runtime type test.
    /// </summary>
    internal static unsafe Geom_BSplineSurface CreateDowncasted(global::Geom_BSplineSurface* instance)
        => new Geom_BSplineSurface(instance);
}
